/*
 * Declares the asynchronous Yandex Pay calls. Paying a sum with a token, reading an order's status
 * and refunding a sum are each keyed by the order's Guid and return a Response envelope. Sending a
 * client's phone and email returns no data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Models.YandexModels;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayClient
    {
        Task<Response<PaymentResponse>> Pay(Guid orderId, decimal sum, string token, CancellationToken cancellationToken = default);

        Task<Response<StatusResponse>> CheckStatus(Guid orderId, CancellationToken cancellationToken = default);

        Task<Response<RefundResponse>> Refund(Guid orderId, decimal sum, CancellationToken cancellationToken = default);

        Task SendClientInfo(string clientPhone, string clientEmail, CancellationToken cancellationToken = default);
    }
}
