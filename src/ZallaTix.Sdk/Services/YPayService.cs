/*
 * Keeps per-order quick-payment data in the order's external data and turns it into an external
 * payment item. Three external operations registered in Start feed it: adding a token stores
 * serialized YPayData under YPayDataKey, removing a token blanks that key and deletes matching
 * payment items, and client information is stored under its own key. AddYPaymentItem later reads
 * the stored data and may show a confirmation dialog. It then resolves the quick-payment type
 * through a cached lookup, deletes older items of that type and adds one item for the unpaid
 * remainder. The registrations are held in a CompositeDisposable that Dispose releases.
 */
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Extensions.Operations;
using Plugin.Sdk.Interfaces;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Linq;
using System.Reactive.Disposables;
using ZallaTix.Sdk.Exceptions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Services
{
    public class YPayService : IYPayService, IDisposable
    {
        /// <summary>
        /// Key under which serialized YPayData is kept in order external data; AddYToken writes it,
        /// RemoveYToken blanks it, and GetYPayData and GetToken read it.
        /// </summary>
        public const string YPayDataKey = "sdk.YPayData";

        /// <summary>
        /// Key holding the generated transaction order id as a Guid string; AddYOrderId writes it
        /// and GetOrderId parses it back.
        /// </summary>
        public const string YPayOrderIdKey = "sdk.YPayOrderId";

        /// <summary>
        /// Set to the string form of true once the confirmation dialog has been shown for the
        /// order.
        /// </summary>
        public const string UseYPayAttributeKey = "sdk.UseYPayAttribute";

        public const string ClientInformationKey = "sdk.ClientInformation";

        #region operations name

        /// <summary>
        /// Operation names registered in Start under ServiceName; external callers reach the
        /// callbacks only through these exact strings.
        /// </summary>
        public const string AddTokenOperationName = "AddTokenToOrder";

        public const string RemoveTokenOperationName = "RemoveTokenToOrder";

        public const string SendClientInformationOperationName = "SendClientInformation";

        #endregion operations name

        public const string ServiceName = "YandexQuickPay";

        private readonly ILogger _logger;

        private readonly IExternalDataService _externalDataService;

        private readonly IOperationService _operationService;

        private readonly IAppCache _appCache;

        private readonly ICredentials _credentials;

        private readonly IYPayViewService _viewService;

        /// <summary>
        /// Collects the registrations made in Start so Dispose can release them together.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public YPayService(
            ILogger logger,
            IExternalDataService externalDataService,
            IOperationService operationService,
            IAppCache appCache,
            IYPayViewService yPayViewService,
            ICredentials credentials)
        {
            _logger = logger;
            _externalDataService = externalDataService;
            _operationService = operationService;
            _appCache = appCache;
            _viewService = yPayViewService;
            _credentials = credentials;
        }

        public void ShowPaymentConfirmView(
            IOrder order,
            IOperationService operationService = null)
        {
            // A null argument falls back to the injected service.
            if (operationService == null)
                operationService = _operationService;

            var data = GetYPayData(order, operationService);

            // Missing or unreadable data is raised as a cancellation, which AddYPaymentItem
            // handles as a user cancellation and answers with false.
            if (data == null)
                throw new CancellationOperationException("not fount payment data");

            // The dialog appears only when a token is present and the data asks for a
            // notification; otherwise the method returns with no effect.
            if (!string.IsNullOrWhiteSpace(data.SaleToken)
                && data.IsShowNotificationBeforeAddPayment)
            {
                // The view service rethrows any error the dialog reports, so the attribute below
                // is written only after the dialog finishes cleanly.
                _viewService.ShowPaymentConfirmView();
                _externalDataService.SetOrderExternalData(UseYPayAttributeKey, true.ToString(), order);
            }
        }

        /// <summary>
        /// Returns null both when nothing is stored, including the blank value RemoveYToken writes,
        /// and when reading or deserializing fails; failures are logged, not thrown.
        /// </summary>
        private YPayData GetYPayData(IOrder order, IOperationService operationService)
        {
            try
            {
                var jsonData = _externalDataService.TryGetOrderExternalData(YPayDataKey, order);

                if (string.IsNullOrWhiteSpace(jsonData))
                {
                    _logger.Information("Getting YPayData is skipped. not fount payment data");
                    return null;
                }

                return JsonConvert.DeserializeObject<YPayData>(jsonData);
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while getting YPayData");
                return null;
            }
        }

        /// <summary>
        /// Проверка для принятия платежа
        /// </summary>
        /// <param name="order"></param>
        /// <param name="operationService"></param>
        /// <returns></returns>
        public string GetToken(IOrder order, IOperationService operationService)
        {
            try
            {
                // Re-reads the order by id so the external data comes from the current order state
                // rather than the passed instance.
                order = operationService.TryGetOrderById(order.Id);
                var jsonData = _externalDataService.TryGetOrderExternalData(YPayDataKey, order);
                // Returns null when nothing is stored; any failure in lookup or deserialization is
                // logged and also yields null.
                if (jsonData == null)
                    return null;
                var result = JsonConvert.DeserializeObject<YPayData>(jsonData);

                return result.SaleToken;
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while getting YPayData");
                return null;
            }
        }

        public void AddYToken(IOrder order, string token, IOperationService operationService)
        {
            // Wraps a raw token in YPayData with automatic payment and the pre-payment
            // notification both switched on.
            AddYToken(new YPayData
            {
                OrderId = order.Id,
                IsAddPaymentAutomatically = true,
                IsShowNotificationBeforeAddPayment = true,
                SaleToken = token
            }, operationService);
        }

        /// <summary>
        /// Устанавливает информацию о токене во временный атрибут заказа
        /// </summary>
        /// <param name="data">Данные с зашифрованным токеном ZallaTix</param>
        /// <param name="operationService"></param>
        public void AddYToken(YPayData data, IOperationService operationService)
        {
            try
            {
                // The order is resolved with the injected service from the id carried in the data.
                var order = _operationService.TryGetOrderById(data.OrderId);
                // Only the last ten characters of the token are logged: a 25-character token shows
                // characters 16 to 25, and a token shorter than ten is shown whole because
                // Math.Max clamps the start to 0.
                _logger.Information($"Adding YPayData for order {order.Number}. set payment token - [****{data.SaleToken.Substring(Math.Max(0, data.SaleToken.Length - 10))}]");

                // GetYPayData later reads this stored string back as JSON into YPayData.
                _externalDataService.SetOrderExternalData(YPayDataKey, data.ToString(), order);
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while adding YPayData");
                // Rethrown after logging so the external command callback can report the failure
                // to its caller.
                throw;
            }
        }


        public void RemoveYToken(IOrder order, bool removePaymentItem, IOperationService operationService)
        {
            try
            {
                // The key is blanked, not removed; GetYPayData treats the blank value as no data,
                // so AddYPaymentItem stops adding payments for this order.
                _externalDataService.SetOrderExternalData(YPayDataKey, "", order);

                if (removePaymentItem)
                {
                    // Removal needs the quick-payment type id from the cache; when that type is
                    // not configured, no item is deleted.
                    var paymentId = GetPaymentId(operationService);
                    if (paymentId.HasValue)
                        RemoveYandexQuickPayment(paymentId.Value, order, operationService);
                }

                _logger.Information($"Remove YPayData for order {order.Number}.");
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while removing YPayData for order {orderNum}", order.Number);
                throw;
            }
        }

        /// <summary>
        /// Resolves the order with the injected service, then delegates; the passed service is used
        /// for the payment removal step.
        /// </summary>
        public void RemoveYToken(Guid orderId, bool removePaymentItem, IOperationService operationService)
        {
            var order = _operationService.TryGetOrderById(orderId);
            RemoveYToken(order, removePaymentItem, operationService);
        }

        private void RemoveYandexQuickPayment(Guid paymentId, IOrder order, IOperationService operationService)
        {
            // Matches payment items by type id, so every item of the quick-payment type on the
            // order is deleted, not only the latest one.
            var removingItems = order.Payments.Where(q => q.Type.Id.Equals(paymentId));
            foreach (var removingItem in removingItems)
            {
                try
                {
                    //удаляем старый платеж
                    order = operationService.TryGetOrderById(order.Id);
                    // Each deletion runs against the order re-read just above, so it sees the
                    // changes made by earlier deletions in this loop.
                    operationService.DeleteExternalPaymentItem(removingItem, order, _credentials);

                    _logger.Information("Remove old payment {name} item", removingItem.Type.Name);
                }
                catch (Exception ex)
                {
                    _logger.WithoutSentry().Error(ex, "Error while removing old payment item");
                    // A failed deletion stops the loop and propagates, so AddYPaymentItem does not
                    // go on to add a new item.
                    throw;
                }
            }
        }

        /// <summary>
        /// Finds the payment type whose system key equals the quick-payment key and caches its id
        /// under one fixed key shared by all orders.
        /// </summary>
        private Guid? GetPaymentId(IOperationService operationService)
        {
            if (operationService == null)
                operationService = _operationService;

            // Without a cache the null-conditional yields null, which callers treat as an
            // unconfigured payment type.
            return _appCache?.GetOrAdd("YPayPaymentId", entry =>
            {
                try
                {
                    IPaymentType payment = null;

                    var paymentTypes = operationService.GetPaymentTypes();
                    if (paymentTypes.Any())
                    {
                        payment = paymentTypes.FirstOrDefault(q => operationService.GetPaymentSystemKey(q) == "ZallaTix_QuickPayment");
                    }
                    // A found id is cached for one day; a miss is cached for one second, so a
                    // payment type configured later is picked up almost at once.
                    entry.AbsoluteExpirationRelativeToNow = payment is null ? 1.Seconds() : 1.Days();
                    return payment?.Id;
                }
                catch (Exception ex)
                {
                    _logger?.WithoutSentry().Error(ex, "Error while getting payment id");
                    // Errors also expire after one second, so the next call retries the lookup
                    // instead of keeping null for a day.
                    entry.AbsoluteExpirationRelativeToNow = 1.Seconds();
                    return default(Guid?);
                }
            });
        }

        /// <summary>
        /// Добавляет платеж ZallaTix
        /// </summary>
        /// <param name="order"></param>
        /// <param name="operationService"></param>
        /// <param name="viewManager"></param>
        public bool AddYPaymentItem(IOrder order, IOperationService operationService, IViewManager viewManager)
        {
            // Declared outside the try so the general error popup can name the payment type once
            // it has been resolved.
            IPaymentType payment = null;

            try
            {
                order = operationService.TryGetOrderById(order.Id);

                // Remaining amount to pay: ResultSum 1500 with payments of 1000 gives 500; an
                // order with nothing left (0) is skipped here.
                decimal sum = order.ResultSum - order.Payments.Sum(s => s.Sum);
                if (sum == 0)
                {
                    _logger.Information("Adding automatically yandex payment item is ignore, result sum = {value}", sum);
                    return false;
                }

                // Missing data becomes ArgumentNullException so the matching catch below logs it
                // with the order number and returns false.
                var data = GetYPayData(order, operationService) ?? throw new ArgumentNullException();

                if (string.IsNullOrWhiteSpace(data.SaleToken))
                    return false;

                if (!data.IsAddPaymentAutomatically)
                {
                    _logger.Information("Adding automatically yandex payment item is ignore");
                    return false;
                }

                var paymentId = GetPaymentId(operationService);

                // This generic exception lands in the last catch, which shows its message to the
                // user in a popup.
                if (paymentId == null)
                    throw new Exception("Не настроен тип оплаты для быстрой оплаты Yandex.pay");

                // A cancellation raised by the confirmation flow ends the method with false before
                // any payment item is touched.
                if (data.IsShowNotificationBeforeAddPayment)
                    ShowPaymentConfirmView(order, operationService);

                payment = operationService.GetPaymentTypeById(paymentId.Value);

                // Older items of the same type are removed first so the new item covers the whole
                // remainder computed below.
                RemoveYandexQuickPayment(payment.Id, order, operationService);

                // Only EntityModifiedException is retried: ten retries 500 ms apart, so up to
                // eleven attempts with about five seconds of waiting; after the last failure the
                // exception reaches the general catch.
                const int delayMilliseconds = 500;
                const int retryCount = 10;

                Policy.Handle<EntityModifiedException>()
                    .WaitAndRetry(retryCount,
                        _ => TimeSpan.FromMilliseconds(delayMilliseconds), (ex, _) =>
                        {
                            _logger.WithoutSentry().Error(ex, "[{method}] Error while adding YPayData, waiting for retry",
                                nameof(AddYPaymentItem));
                        })
                    .Execute(() =>
                    {
                        // Order and remainder are re-read on every attempt so a retry works on the
                        // current state; if the remainder is no longer positive, no item is added.
                        order = operationService.TryGetOrderById(order.Id);
                        sum = order.ResultSum - order.Payments.Sum(s => s.Sum);

                        if (sum > 0)
                        {
                            var session = operationService.CreateEditSession();
                            // Adds an external payment item for the remainder, on the resolved
                            // payment type, in a fresh edit session.
                            var paymentItemStub = session.AddExternalPaymentItem(sum,
                                false,
                                new ExternalPaymentItemAdditionalData(),
                                null,
                                payment,
                                order);

                            // Sets the new item's sum to the remainder in the same session;
                            // SubmitChanges applies both edits together.
                            session.ChangePaymentItemSum(sum, 0, sum, paymentItemStub, order);

                            operationService.SubmitChanges(session, _credentials);

                            _logger.Information("[{method}] Payment {PaymentName} with sum {ResultSum} is added",
                                nameof(AddYPaymentItem), payment.Name, sum);
                        }
                    });

                // True means the flow ran without error, even if the retry body found nothing left
                // to pay.
                return true;
            }
            catch (CancellationOperationException ex)
            {
                // A cancellation is logged at information level, and no popup is shown.
                _logger.WithoutSentry().Information("Error while adding {payment}, user cancellation operation - {exMessage}", "ZallaTix_QuickPayment", ex.Message);

                return false;
            }
            catch (ConstraintViolationException ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while adding {payment}", "ZallaTix_QuickPayment");

                return false;
            }
            catch (ArgumentNullException ex)
            {
                _logger.WithoutSentry().Error(ex, "Error getting YPayData, data for order [{number}] not found", order.Number);
                return false;
            }
            catch (Exception ex)
            {
                // Only unexpected failures reach the user, through an OK popup that names the
                // payment type, or the payment key when the type was not yet resolved.
                viewManager.ShowOkPopup("Добавление оплаты ZallaTix",
                    "При добавлении " + (payment?.Name ?? "ZallaTix_QuickPayment") + " произошла ошибка:\r\n" + ex.Message);

                _logger.WithoutSentry().Error(ex, "Error while adding {payment}", "ZallaTix_QuickPayment");

                return false;
            }
        }

        /// <summary>
        /// Создает guid и добавляет во временный атрибут заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="operationService">Операция</param>
        /// <returns>guid</returns>
        public Guid? AddYOrderId(IOrder order, IOperationService operationService)
        {
            try
            {
                // A new Guid is made on every call, so a second call replaces the stored id.
                var guid = Guid.NewGuid();

                order = _operationService.TryGetOrderById(order.Id);

                _logger.Information($"Adding YPayOrderIdKey for order {order.Number}. set yandex transaction order id - [{guid}]");
                _externalDataService.SetOrderExternalData(YPayOrderIdKey, guid.ToString(), order);
                return guid;
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while adding YPayOrderIdKey");
                // Null tells the caller that the id could not be stored.
                return null;
            }
        }

        /// <summary>
        /// Возвращает guid из временного атрибута заказа, иначе null
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="operationService">Операция</param>
        /// <returns>guid или null</returns>
        public Guid? GetOrderId(IOrder order, IOperationService operationService)
        {
            Guid orderId;

            try
            {
                order = operationService.TryGetOrderById(order.Id);
                // Yields null when the value is missing or is not a valid Guid, as well as on any
                // error.
                return Guid.TryParse(_externalDataService.TryGetOrderExternalData(YPayOrderIdKey, order), out orderId)
                    ? orderId
                    : null;
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while getting YPayOrderIdKey");
                return null;
            }
        }

        /// <summary>
        /// An unknown order id throws EntityNotFoundException, which the callback turns into an
        /// unsuccessful result.
        /// </summary>
        private void AddExternalClientInfo(ClientInformation clientInfo)
        {
            var order = _operationService.TryGetOrderById(clientInfo.OrderId)
                ?? throw new EntityNotFoundException(clientInfo.OrderId, typeof(IOrder));

            _externalDataService.SetOrderExternalData(ClientInformationKey, clientInfo.ToString(), order);
        }

        #region external command registration

        /// <summary>
        /// Each of the three registrations returned here is added to _disposables so that Dispose
        /// can undo it.
        /// </summary>
        public void Start()
        {
            _operationService.RegisterExternalOperation<YPayData, ResultExternalCommand>(ServiceName,
                AddTokenOperationName, AddTokenCallback, _logger)
                .DisposeWith(_disposables);

            _operationService.RegisterExternalOperation<YPayData, ResultExternalCommand>(ServiceName,
                    RemoveTokenOperationName, RemoveTokenCallback, _logger)
                .DisposeWith(_disposables);

            _operationService.RegisterExternalOperation<ClientInformation, ResultExternalCommand>(ServiceName,
                SendClientInformationOperationName, SendClientInformationCallback, _logger)
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Stores the client information on its order; any failure, including an unknown order,
        /// becomes IsSuccess false with the exception message.
        /// </summary>
        private ResultExternalCommand SendClientInformationCallback((ClientInformation clientInformation, string ppName, int ppNumber, Guid ppGuid) arg)
        {
            var result = new ResultExternalCommand();

            try
            {
                AddExternalClientInfo(arg.clientInformation);
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while sending client information");
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        private ResultExternalCommand RemoveTokenCallback((YPayData yPayData, string ppName, int ppNumber, Guid ppGuid) arg)
        {
            var result = new ResultExternalCommand();

            try
            {
                _logger.Information("[{method}] Get YPayData for order {orderId}", nameof(RemoveTokenCallback), arg.yPayData?.OrderId);

                // A null payload throws here and is reported as a failed result; this path passes
                // true, so quick-payment items are deleted along with the token.
                RemoveYToken(arg.yPayData.OrderId, true, _operationService);

                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while remove YPayData");
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        private ResultExternalCommand AddTokenCallback((YPayData yPayData, string ppName, int ppNumber, Guid ppGuid) arg)
        {
            var result = new ResultExternalCommand();

            try
            {
                _logger.Information("[{method}] Get YPayData for order {orderId}", nameof(AddTokenCallback), arg.yPayData?.OrderId);

                // AddYToken rethrows its failures, and they come back here as an unsuccessful
                // result that carries the message.
                AddYToken(arg.yPayData, _operationService);

                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while adding YPayData");

                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        #endregion external command registration

        /// <summary>
        /// Nothing happens on Stop; the registrations are released only by Dispose.
        /// </summary>
        public void Stop()
        {
        }

        public void Dispose()
        {
            // Releases every registration made in Start.
            _disposables?.Dispose();
        }
    }
}
