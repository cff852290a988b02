/*
 * Drives YPayPaymentProcessor through FrontHost against the local server that YandexPayStandIn
 * starts for each test. The class also serves as the IYPayViewService, answering only the scan
 * view with whatever _scanned holds. The constructor gives the order a single unprocessed
 * quick-pay item of 300. PayOrder and ReturnPayment act on that item, and a separate YPayClient
 * confirms the results on the server.
 */
using System;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Xunit;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Tests
{
    public class PaymentProcessorTests : YandexPayStandIn, IYPayViewService
    {
        private readonly FrontHost _host = new FrontHost();
        private readonly ExternalDataService _externalData = new ExternalDataService();
        private readonly YPayService _service;
        private readonly IOrder _order;
        /// <summary>
        /// Null until a test sets it; it is returned as the scanned payload when no token is
        /// stored.
        /// </summary>
        private string _scanned;

        public PaymentProcessorTests()
        {
            _service = new YPayService(Serilog.Core.Logger.None, _externalData, _host,
                new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))), this, _host);
            _order = _host.AddOrder(5, 300m);
            var session = _host.CreateEditSession();
            session.AddExternalPaymentItem(300m, false, null, null, _host.AddPaymentType("Yandex Pay", "ZallaTix_QuickPayment"), _order);
            _host.SubmitChanges(session, _host);
        }

        public string ShowScanRequestHandlingView() => _scanned;

        /// <summary>
        /// The confirm and configuration views throw if the payment flow reaches them.
        /// </summary>
        public void ShowPaymentConfirmView() => throw new NotSupportedException();

        public YPayConfiguration ShowConfigurationView() => throw new NotSupportedException();

        /// <summary>
        /// The client factory is a lambda, so each client is built from Configuration as it stands
        /// when the processor asks for one.
        /// </summary>
        private void RegisterProcessor() => _host.RegisterPaymentSystem(new YPayPaymentProcessor(Serilog.Core.Logger.None, _service, this,
            new TransformerProcessor(new[] { new StringTransformer() }), () => CreateClient(Configuration), _externalData));

        [Fact]
        public void StoredTokenPaysOrderSumAndReturnRefundsIt()
        {
            RegisterProcessor();
            _service.AddYToken(_order, "p.on-token", _host);
            // Client information with a phone is stored under ClientInformationKey on the order
            // before payment.
            _externalData.SetOrderExternalData(YPayService.ClientInformationKey,
                new ClientInformation { OrderId = _order.Id, Phone = "+79990000000" }.ToString(), _order);

            _host.PayOrder(_order);

            Assert.True(_order.Payments[0].IsProcessed);
            var client = CreateClient(Configuration);
            // GetOrderId gives the id the payment was sent under, which is used to query the
            // server directly; 300 shows as captured, formatted 300.00.
            var orderId = _service.GetOrderId(_order, _host).Value;
            var status = client.CheckStatus(orderId).Result.Data.Order;
            Assert.Equal(("CAPTURED", "300.00"), (status.PaymentStatus, status.OrderAmount));

            _host.ReturnPayment(_order);

            Assert.Empty(_order.Payments);
            Assert.Equal("REFUNDED", client.CheckStatus(orderId).Result.Data.Order.PaymentStatus);
        }

        [Fact]
        public void WithoutTokenScannedPayloadIsUsedOrPaymentFails()
        {
            RegisterProcessor();
            _scanned = "https://example.org";

            // The URL is filtered to an empty payload, so payment fails and the item stays
            // unprocessed; an s.on- payload then succeeds.
            Assert.Throws<PaymentActionFailedException>(() => _host.PayOrder(_order));
            Assert.False(_order.Payments[0].IsProcessed);

            _scanned = "s.on-scanned";
            _host.PayOrder(_order);
            Assert.True(_order.Payments[0].IsProcessed);
        }

        [Fact]
        public void RefusalFailsPaymentWithReason()
        {
            Configuration.AuthorizationToken = "wrong-key";
            RegisterProcessor();
            _service.AddYToken(_order, "p.on-token", _host);

            var refusal = Assert.Throws<PaymentActionFailedException>(() => _host.PayOrder(_order));

            // The server's refusal reason is carried into the exception message.
            Assert.Contains("Api-Key is wrong or missing", refusal.Message);
            Assert.False(_order.Payments[0].IsProcessed);
        }
    }
}
