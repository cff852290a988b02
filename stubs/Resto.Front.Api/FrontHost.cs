// Stand-in for the iikoFront host (a host program, not rebuilt): a plain in-memory host with orders, payment types
// bound to payment-system keys, edit sessions applied on SubmitChanges (a processed payment item isn't deleted),
// the registry of external operations, the bill notification and the plug-ins menu.
// Popups and the API's log are written to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class FrontHost : IOperationService, INotificationService, IIntegrationService, IViewManager, ILog, ICredentials, IDisposable
    {
        private readonly List<Order> _orders = new List<Order>();

        private readonly Dictionary<IPaymentType, string> _paymentTypes = new Dictionary<IPaymentType, string>();

        private readonly Dictionary<string, Func<string, string>> _externalOperations = new Dictionary<string, Func<string, string>>();

        private readonly Dictionary<string, Action<IViewManager>> _buttons = new Dictionary<string, Action<IViewManager>>();

        private readonly Subject<(IOrder order, IOperationService operationService, IViewManager viewManager)> _billChequePrinted =
            new Subject<(IOrder order, IOperationService operationService, IViewManager viewManager)>();

        private readonly Dictionary<string, IPaymentProcessor> _paymentProcessors = new Dictionary<string, IPaymentProcessor>();

        private readonly List<IFrontPlugin> _plugins = new List<IFrontPlugin>();

        public FrontHost()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public IOrder AddOrder(int number, decimal resultSum)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = number, ResultSum = resultSum };
            _orders.Add(order);
            return order;
        }

        public IPaymentType AddPaymentType(string name, string paymentSystemKey)
        {
            var paymentType = new PaymentType { Id = Guid.NewGuid(), Name = name };
            _paymentTypes.Add(paymentType, paymentSystemKey);
            return paymentType;
        }

        public TPlugin LoadPlugin<TPlugin>() where TPlugin : IFrontPlugin, new()
        {
            var plugin = new TPlugin();
            _plugins.Add(plugin);
            return plugin;
        }

        public void PrintBill(IOrder order) => _billChequePrinted.OnNext((order, this, this));

        public void PressButton(string caption) => _buttons[caption](this);

        /// <summary>Pays the order's unprocessed items through their payment systems; a processor's exception fails the payment.</summary>
        public void PayOrder(IOrder order)
        {
            foreach (var (item, processor) in ProcessorItems(order, processed: false))
            {
                processor.Pay(item.Sum, order, this);
                item.IsProcessed = true;
            }
        }

        /// <summary>Returns the order's processed items through their payment systems and removes them.</summary>
        public void ReturnPayment(IOrder order)
        {
            foreach (var (item, processor) in ProcessorItems(order, processed: true))
            {
                processor.ReturnPayment(item.Sum, order, this);
                GetOrder(order.Id).Items.Remove(item);
            }
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            _paymentProcessors.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            return Disposable.Create(() => _paymentProcessors.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IReadOnlyList<IOrder> GetOrders() => _orders;

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _paymentTypes.Keys.ToList();

        public IPaymentType GetPaymentTypeById(Guid id) => _paymentTypes.Keys.FirstOrDefault(type => type.Id == id)
            ?? throw new EntityNotFoundException(id, typeof(IPaymentType));

        public string GetPaymentSystemKey(IPaymentType paymentType) =>
            _paymentTypes.TryGetValue(paymentType, out var key) ? key : null;

        public ICredentials GetCredentials() => this;

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            foreach (var (orderId, apply) in ((EditSession)session).Changes)
                apply(GetOrder(orderId));
        }

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            if (paymentItem.IsProcessed)
                throw new ConstraintViolationException("A processed payment item can't be deleted");
            GetOrder(order.Id).Items.Remove((PaymentItem)paymentItem);
        }

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<string, string> handler)
        {
            var name = serviceName + "." + operationName;
            _externalOperations.Add(name, handler);
            return Disposable.Create(() => _externalOperations.Remove(name));
        }

        public string CallExternalOperation(string serviceName, string operationName, string data)
        {
            if (!_externalOperations.TryGetValue(serviceName + "." + operationName, out var handler))
                throw new InvalidOperationException($"External operation {operationName} of {serviceName} is not registered");

            return handler(data);
        }

        public IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> BillChequePrinted => _billChequePrinted;

        public IDisposable AddButton(string caption, Action<IViewManager> callback)
        {
            _buttons.Add(caption, callback);
            return Disposable.Create(() => _buttons.Remove(caption));
        }

        public void ShowOkPopup(string title, string message) => Console.WriteLine($"[popup] {title}: {message}");

        public void Error(string message, Exception exception) => Console.Error.WriteLine($"[error] {message}: {exception}");

        public void Dispose()
        {
            _plugins.ForEach(plugin => plugin.Dispose());
            _plugins.Clear();
        }

        private List<(PaymentItem item, IPaymentProcessor processor)> ProcessorItems(IOrder order, bool processed) =>
            GetOrder(order.Id).Items
                .Where(item => item.IsProcessed == processed)
                .Select(item => (item, processor: _paymentProcessors.TryGetValue(GetPaymentSystemKey(item.Type) ?? "", out var found) ? found : null))
                .Where(pair => pair.processor != null)
                .ToList();

        private Order GetOrder(Guid id) => _orders.FirstOrDefault(order => order.Id == id)
            ?? throw new EntityNotFoundException(id, typeof(IOrder));

        private sealed class Order : IOrder
        {
            public Guid Id { get; set; }

            public int Number { get; set; }

            public decimal ResultSum { get; set; }

            public List<PaymentItem> Items { get; } = new List<PaymentItem>();

            public IReadOnlyList<IPaymentItem> Payments => Items.ToList();
        }

        private sealed class PaymentType : IPaymentType
        {
            public Guid Id { get; set; }

            public string Name { get; set; }
        }

        private sealed class PaymentItem : IPaymentItem, IPaymentItemStub
        {
            public IPaymentType Type { get; set; }

            public decimal Sum { get; set; }

            public bool IsProcessed { get; set; }
        }

        private sealed class EditSession : IEditSession
        {
            public List<(Guid orderId, Action<Order> apply)> Changes { get; } = new List<(Guid, Action<Order>)>();

            public IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData,
                object secureData, IPaymentType paymentType, IOrder order)
            {
                var item = new PaymentItem { Type = paymentType, Sum = sum, IsProcessed = isProcessed };
                Changes.Add((order.Id, target => target.Items.Add(item)));
                return item;
            }

            public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumWithoutTips, IPaymentItemStub paymentItem, IOrder order)
            {
                Changes.Add((order.Id, target => ((PaymentItem)paymentItem).Sum = sum));
            }
        }
    }
}
