// Stand-in for Resto.Front.Api, the iikoFront host's plug-in API (iikoFront is a host program and is not rebuilt):
// the types and members that the plug-in calls, served by the in-memory host in FrontHost.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface ILog
    {
        void Error(string message, Exception exception);
    }

    public static class PluginContext
    {
        public static ILog Log { get; internal set; }

        public static IOperationService Operations { get; internal set; }

        public static INotificationService Notifications { get; internal set; }

        public static IIntegrationService Integration { get; internal set; }
    }

    /// <summary>The plug-in class that the host creates and disposes.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders();

        IReadOnlyList<IPaymentType> GetPaymentTypes();

        IPaymentType GetPaymentTypeById(Guid id);

        string GetPaymentSystemKey(IPaymentType paymentType);

        ICredentials GetCredentials();

        IEditSession CreateEditSession();

        void SubmitChanges(IEditSession session, ICredentials credentials);

        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<string, string> handler);

        string CallExternalOperation(string serviceName, string operationName, string data);

        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
    }

    /// <summary>An external payment system: the host calls it for the items of the payment types bound to its key.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }

        string PaymentSystemName { get; }

        void Pay(decimal sum, IOrder order, IOperationService operationService);

        void ReturnPayment(decimal sum, IOrder order, IOperationService operationService);
    }

    public interface IEditSession
    {
        IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData,
            object secureData, IPaymentType paymentType, IOrder order);

        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumWithoutTips, IPaymentItemStub paymentItem, IOrder order);
    }

    public interface INotificationService
    {
        IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> BillChequePrinted { get; }
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(string caption, Action<IViewManager> callback);
    }
}

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// This stub's order carries only an id, a number, a result sum and payments, while the real
    /// Resto.Front.Api IOrder exposes many more members, such as its status and guests.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        decimal ResultSum { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }

        decimal Sum { get; }

        bool IsProcessed { get; }
    }

    public class ExternalPaymentItemAdditionalData
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message)
        {
        }
    }

    public class EntityModifiedException : Exception
    {
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, Type type) : base($"{type.Name} with id {id} is not found")
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IOrder TryGetOrderById(this IOperationService operationService, Guid orderId)
        {
            return operationService.GetOrders().FirstOrDefault(order => order.Id == orderId);
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }
}
