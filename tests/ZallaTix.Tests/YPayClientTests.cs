/*
 * YandexPayStandIn runs a YandexPayServer on a free loopback port while a test instance lives, and
 * exposes a matching YPayConfiguration and a client factory. xUnit builds a new test class
 * instance per test and disposes it afterwards, so each test gets its own server and its own
 * mutable Configuration. YPayClientTests uses it to check pay, status and refund calls and the
 * shape of refusals.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Clients.General.HttpClient;
using Xunit;
using YandexPay;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Tests
{
    /// <summary>The Yandex Pay stand-in on a free loopback port, and the configuration that points at it.</summary>
    public abstract class YandexPayStandIn : IDisposable
    {
        private const string ApiKey = "test-api-key";

        private readonly YandexPayServer _server;

        protected YandexPayStandIn()
        {
            // The same port and ApiKey go into both the configuration and the server, so clients
            // built from Configuration reach this server and authenticate.
            var port = FreePort();
            Configuration = new YPayConfiguration { Server = $"http://127.0.0.1:{port}", AuthorizationToken = ApiKey, BranchId = "1", OrderPrefix = "ZT" };
            _server = new YandexPayServer(port, ApiKey);
            _server.Start();
        }

        protected YPayConfiguration Configuration { get; }

        protected static YPayClient CreateClient(YPayConfiguration configuration) =>
            new YPayClient(Serilog.Core.Logger.None, options => new GenericHttpClient(options), configuration);

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _server.Dispose();
    }

    public class YPayClientTests : YandexPayStandIn
    {
        [Fact]
        public async Task PayCheckAndRefundPart()
        {
            var client = CreateClient(Configuration);
            var orderId = Guid.NewGuid();

            Assert.Equal("success", (await client.Pay(orderId, 1234.5m, "p.on-token")).Status);
            var status = await client.CheckStatus(orderId);
            // Amounts come back as strings with two decimals, so 1234.5 becomes 1234.50.
            Assert.Equal(("CAPTURED", "1234.50"), (status.Data.Order.PaymentStatus, status.Data.Order.OrderAmount));

            var refund = await client.Refund(orderId, 234.5m);
            Assert.Equal(("SUCCESS", "234.50"), (refund.Data.Operation.Status, refund.Data.Operation.Amount));
            // Refunding 234.50 of 1234.50 leaves 1000 paid, hence PARTIALLY_REFUNDED.
            Assert.Equal("PARTIALLY_REFUNDED", (await client.CheckStatus(orderId)).Data.Order.PaymentStatus);
        }

        [Fact]
        public async Task RefusalsComeBackAsErrorBody()
        {
            var client = CreateClient(Configuration);
            var orderId = Guid.NewGuid();
            await client.Pay(orderId, 100m, "p.on-token");

            // Refusals are returned as response objects, not thrown: refunding 100.01 of a 100
            // payment gives code 400, and the reason quotes 100.00.
            var refund = await client.Refund(orderId, 100.01m);
            Assert.Equal(("fail", 400, "INVALID_AMOUNT"), (refund.Status, refund.Code, refund.ReasonCode));
            Assert.Contains("100.00", refund.Reason);

            Configuration.AuthorizationToken = "wrong-key";
            var refused = await CreateClient(Configuration).Pay(Guid.NewGuid(), 100m, "p.on-token");
            Assert.Equal(("fail", 401, "AUTHENTICATION_ERROR"), (refused.Status, refused.Code, refused.ReasonCode));
        }
    }
}
