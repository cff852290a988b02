/*
 * Takes a Yandex Pay quick payment for the host and refunds it, blocking on an IYPayClient taken
 * fresh from the factory for each operation. Pay finds a payment token in the order or asks for a
 * scan, and gets a Yandex order id from IYPayService. It sends any stored client contacts, pays,
 * and then reads the order status. ReturnPayment refunds against the id kept for the order. Both
 * log any failure and surface it as PaymentActionFailedException.
 */
using System;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Services
{
    /// <summary>
    /// Платежная система быстрой оплаты Yandex Pay
    /// </summary>
    public class YPayPaymentProcessor : IPaymentProcessor
    {
        private readonly ILogger _logger;

        private readonly IYPayService _yPayService;

        private readonly IYPayViewService _viewService;

        private readonly TransformerProcessor _transformerProcessor;

        private readonly Func<IYPayClient> _clientFactory;

        private readonly IExternalDataService _externalDataService;

        public YPayPaymentProcessor(
            ILogger logger,
            IYPayService yPayService,
            IYPayViewService viewService,
            TransformerProcessor transformerProcessor,
            Func<IYPayClient> clientFactory,
            IExternalDataService externalDataService)
        {
            _logger = logger;
            _yPayService = yPayService;
            _viewService = viewService;
            _transformerProcessor = transformerProcessor;
            _clientFactory = clientFactory;
            _externalDataService = externalDataService;
        }

        public string PaymentSystemKey => "ZallaTix_QuickPayment";

        public string PaymentSystemName => "Yandex Pay быстрая оплата";

        public void Pay(decimal sum, IOrder order, IOperationService operationService)
        {
            try
            {
                var token = _yPayService.GetToken(order, operationService);
                // A blank token from the order makes Pay show the scan view, whose input the
                // transformer turns into a token. A blank result after that stops the payment
                // before any Yandex Pay call is made.
                if (string.IsNullOrWhiteSpace(token))
                    token = _transformerProcessor.Process(_viewService.ShowScanRequestHandlingView());
                if (string.IsNullOrWhiteSpace(token))
                    throw new PaymentActionFailedException("Не получен токен быстрой оплаты Yandex Pay");

                // A null id stops the payment. ReturnPayment later looks the id up with
                // GetOrderId, so both rely on what IYPayService keeps for the order.
                var orderId = _yPayService.AddYOrderId(order, operationService)
                    ?? throw new PaymentActionFailedException("Не удалось создать заказ Yandex Pay");

                var yPayClient = _clientFactory();
                var clientInformation = _externalDataService.TryGetOrderExternalData(YPayService.ClientInformationKey, order);
                // Blank or absent contact data skips the call. The result of SendClientInfo is not
                // checked, so only an exception from it stops the payment.
                if (!string.IsNullOrWhiteSpace(clientInformation))
                {
                    var client = JsonConvert.DeserializeObject<ClientInformation>(clientInformation);
                    yPayClient.SendClientInfo(client.Phone, client.Email).GetAwaiter().GetResult();
                }

                // GetAwaiter().GetResult() blocks until the call ends and rethrows its exception
                // unwrapped rather than as an AggregateException.
                var payment = yPayClient.Pay(orderId, sum, token).GetAwaiter().GetResult();
                if (payment?.Status != "success")
                    throw Refused(payment?.Reason);

                var status = yPayClient.CheckStatus(orderId).GetAwaiter().GetResult();
                var paymentStatus = status?.Data?.Order?.PaymentStatus;
                // An accepted payment is not enough, because the status must also read CAPTURED or
                // CONFIRMED. A status answer with no data gives null here and is refused with the
                // fallback text ending in an empty status.
                if (paymentStatus != "CAPTURED" && paymentStatus != "CONFIRMED")
                    throw Refused(status?.Reason ?? $"статус оплаты {paymentStatus}");

                _logger.Information("Order {number} is paid with yandex quick pay {sum}, order {orderId} status {status}",
                    order.Number, sum, orderId, paymentStatus);
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while paying order {number} with yandex quick pay", order.Number);
                // Exceptions already of the host's failure type, including those built by Refused,
                // pass through unchanged. Any other exception is replaced by one carrying only its
                // message.
                throw ex as PaymentActionFailedException ?? new PaymentActionFailedException(ex.Message);
            }
        }

        public void ReturnPayment(decimal sum, IOrder order, IOperationService operationService)
        {
            try
            {
                var orderId = _yPayService.GetOrderId(order, operationService)
                    ?? throw new PaymentActionFailedException("Не найден заказ Yandex Pay для возврата");

                var refund = _clientFactory().Refund(orderId, sum).GetAwaiter().GetResult();
                // The refund passes when the envelope says success and the operation status is
                // anything but FAIL. This includes a missing operation, which logs an empty
                // status.
                if (refund?.Status != "success" || refund.Data?.Operation?.Status == "FAIL")
                    throw Refused(refund?.Reason);

                _logger.Information("Order {number} is refunded with yandex quick pay {sum}, order {orderId} operation {status}",
                    order.Number, sum, orderId, refund.Data?.Operation?.Status);
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while refunding order {number} with yandex quick pay", order.Number);
                throw ex as PaymentActionFailedException ?? new PaymentActionFailedException(ex.Message);
            }
        }

        private static PaymentActionFailedException Refused(string reason) =>
            new PaymentActionFailedException("Yandex Pay отклонил операцию: " + (reason ?? "нет ответа"));
    }
}
