/*
 * Exercises the plugin end to end through FrontHost: the payload filter in TransformerProcessor,
 * and the external operations that other plugins call on YPayService to add or remove a sale token
 * and to send client information. Models are sent as their ToString text, and answers are checked
 * for the IsSuccess flag in the returned JSON. The assembly-level CollectionBehavior makes the
 * tests in this assembly run one at a time.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Xunit;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaTix.Tests
{
    public class ExternalOperationsTests
    {
        [Fact]
        public void TransformerProcessorReturnsKnownPayloadsOnly()
        {
            using (new FrontHost())
            {
                var processor = new TransformerProcessor(new[] { new StringTransformer() });

                // The p.on- and s.on- payloads come back unchanged, while the URL yields an empty
                // string.
                Assert.Equal("p.on-123", processor.Process("p.on-123"));
                Assert.Equal("s.on-456", processor.Process("s.on-456"));
                Assert.Equal(string.Empty, processor.Process("https://example.org"));
            }
        }

        [Fact]
        public void PluginTakesTokenFromAnotherPluginAndAddsPaymentOnBill()
        {
            using (var host = new FrontHost())
            {
                var order = host.AddOrder(7, 100m);
                host.AddPaymentType("Yandex Pay", "ZallaTix_QuickPayment");
                host.LoadPlugin<ZallaTixPlugin>();

                var added = Call(host, YPayService.AddTokenOperationName,
                    new YPayData { OrderId = order.Id, SaleToken = "p.on-token", IsAddPaymentAutomatically = true });
                Assert.Contains("\"IsSuccess\":true", added);
                // Printing the bill triggers the automatic payment: one item for the whole 100 of
                // the order.
                host.PrintBill(order);
                Assert.Equal(100m, order.Payments.Single().Sum);

                // Removing the token also removes the added payment, and a later bill adds nothing
                // because no token is left.
                Call(host, YPayService.RemoveTokenOperationName, new YPayData { OrderId = order.Id });
                Assert.Empty(order.Payments);
                host.PrintBill(order);
                Assert.Empty(order.Payments);

                // A fresh Guid matches no order, so the operation reports failure with an is not
                // found message.
                var sent = Call(host, YPayService.SendClientInformationOperationName,
                    new ClientInformation { OrderId = Guid.NewGuid(), Phone = "+79990000000" });
                Assert.Contains("\"IsSuccess\":false", sent);
                Assert.Contains("is not found", sent);
            }
        }

        [Fact]
        public void TokenCommandsReportWhatFails()
        {
            using (var host = new FrontHost())
            {
                var order = host.AddOrder(8, 100m);
                var session = host.CreateEditSession();
                session.AddExternalPaymentItem(100m, true, null, null, host.AddPaymentType("Yandex Pay", "ZallaTix_QuickPayment"), order);
                host.SubmitChanges(session, host);
                host.LoadPlugin<ZallaTixPlugin>();

                // Both commands fail: the first names an unknown order, and the second targets an
                // order whose only payment was added with the true flag, which stays in place.
                Assert.Contains("\"IsSuccess\":false", Call(host, YPayService.AddTokenOperationName,
                    new YPayData { OrderId = Guid.NewGuid(), SaleToken = "p.on-token" }));
                Assert.Contains("\"IsSuccess\":false", Call(host, YPayService.RemoveTokenOperationName, new YPayData { OrderId = order.Id }));
                Assert.Single(order.Payments);
            }
        }

        private static string Call(FrontHost host, string operationName, object data) =>
            host.CallExternalOperation(YPayService.ServiceName, operationName, data.ToString());
    }
}
