using LazyCache;
using Plugin.Sdk.Interfaces;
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

                Assert.Equal("p.on-123", processor.Process("p.on-123"));
                Assert.Equal("s.on-456", processor.Process("s.on-456"));
                Assert.Equal(string.Empty, processor.Process("https://example.org"));
            }
        }

        [Fact]
        public void TokenIsAddedAndRemovedByAnotherPlugin()
        {
            using (var host = new FrontHost())
            {
                var order = host.AddOrder(7, 100m);
                var service = new YPayService(Serilog.Core.Logger.None, new ExternalDataService(), host, new CachingService(), null, host);
                service.Start();

                var added = host.CallExternalOperation(YPayService.ServiceName, YPayService.AddTokenOperationName,
                    new YPayData { OrderId = order.Id, SaleToken = "p.on-token" }.ToString());
                Assert.Contains("\"IsSuccess\":true", added);
                Assert.Equal("p.on-token", service.GetToken(order, host));

                host.CallExternalOperation(YPayService.ServiceName, YPayService.RemoveTokenOperationName,
                    new YPayData { OrderId = order.Id }.ToString());
                Assert.Null(service.GetToken(order, host));

                var sent = host.CallExternalOperation(YPayService.ServiceName, YPayService.SendClientInformationOperationName,
                    new ClientInformation { OrderId = System.Guid.NewGuid(), Phone = "+79990000000" }.ToString());
                Assert.Contains("\"IsSuccess\":false", sent);
                Assert.Contains("is not found", sent);
            }
        }
    }
}
