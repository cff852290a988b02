// Stand-in for Plugin.Sdk, the maker's plug-in SDK (not served): the order's external data, kept in memory by key.
using System;
using System.Collections.Concurrent;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces
{
    public interface IExternalDataService
    {
        void SetOrderExternalData(string key, string value, IOrder order);

        string TryGetOrderExternalData(string key, IOrder order);
    }

    public class ExternalDataService : IExternalDataService
    {
        private readonly ConcurrentDictionary<(Guid orderId, string key), string> _data =
            new ConcurrentDictionary<(Guid orderId, string key), string>();

        public void SetOrderExternalData(string key, string value, IOrder order) => _data[(order.Id, key)] = value;

        public string TryGetOrderExternalData(string key, IOrder order) =>
            _data.TryGetValue((order.Id, key), out var value) ? value : null;
    }
}
