/*
 * Tests YPayService.AddYPaymentItem against an in-memory FrontHost holding one order of 250. The
 * test class is itself the IViewManager passed to the service, so each popup message lands in
 * _popups for the assertions. Each test puts payments and a token on the order through the
 * helpers, then checks the boolean result, the order's payments and the popups.
 */
using System.Collections.Generic;
using System.Linq;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using Xunit;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Tests
{
    public class AddYPaymentItemTests : IViewManager
    {
        private readonly FrontHost _host = new FrontHost();
        private readonly YPayService _service;
        private readonly IOrder _order;
        private readonly List<string> _popups = new List<string>();

        public AddYPaymentItemTests()
        {
            _service = new YPayService(Serilog.Core.Logger.None, new ExternalDataService(), _host, new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))), null, _host);
            _order = _host.AddOrder(3, 250m);
        }

        public void ShowOkPopup(string title, string message) => _popups.Add(message);

        /// <summary>
        /// Registers the type under the ZallaTix_QuickPayment key that the service looks for;
        /// without it the service shows a popup instead, as UnboundPaymentTypeShowsPopup checks.
        /// </summary>
        private IPaymentType QuickPay() => _host.AddPaymentType("Yandex Pay", "ZallaTix_QuickPayment");

        /// <summary>
        /// Stores a sale token for the order; automatically sets IsAddPaymentAutomatically, which
        /// decides whether AddYPaymentItem may add anything.
        /// </summary>
        private void AddToken(bool automatically = true) => _service.AddYToken(
            new YPayData { OrderId = _order.Id, SaleToken = "p.on-token", IsAddPaymentAutomatically = automatically }, _host);

        private void AddPayment(IPaymentType type, decimal sum)
        {
            // Payments only reach the order's list once the edit session is submitted through the
            // host.
            var session = _host.CreateEditSession();
            session.AddExternalPaymentItem(sum, false, null, null, type, _order);
            _host.SubmitChanges(session, _host);
        }

        [Fact]
        public void UnpaidRestIsAddedAndOldQuickPayItemReplaced()
        {
            var quickPay = QuickPay();
            AddPayment(_host.AddPaymentType("Cash", "Cash"), 50m);
            AddPayment(quickPay, 20m);
            AddToken();

            Assert.True(_service.AddYPaymentItem(_order, _host, this));

            // Worked example: the 250 order minus 50 cash leaves 200, so the earlier 20 quick-pay
            // item is dropped and one 200 item of the quick-pay type takes its place.
            Assert.Equal(new[] { 50m, 200m }, _order.Payments.Select(p => p.Sum));
            Assert.Equal(quickPay, _order.Payments.Last().Type);
        }

        [Fact]
        public void NothingIsAddedWithoutRestTokenOrAutomaticAdding()
        {
            var quickPay = QuickPay();
            Assert.False(_service.AddYPaymentItem(_order, _host, this));

            AddToken(automatically: false);
            Assert.False(_service.AddYPaymentItem(_order, _host, this));

            AddToken();
            // Once a quick-pay item covers the full 250 there is no rest to add, so the result is
            // false even with an automatic token.
            AddPayment(quickPay, 250m);
            Assert.False(_service.AddYPaymentItem(_order, _host, this));

            Assert.Single(_order.Payments);
            Assert.Empty(_popups);
        }

        [Fact]
        public void UnboundPaymentTypeShowsPopup()
        {
            AddToken();

            Assert.False(_service.AddYPaymentItem(_order, _host, this));

            Assert.Empty(_order.Payments);
            Assert.Contains("Не настроен тип оплаты", _popups.Single());
        }
    }
}
