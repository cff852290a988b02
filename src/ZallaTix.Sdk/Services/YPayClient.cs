/*
 * Wraps a merchant HTTP API for creating quick-pay orders, reading their status, refunding them
 * and sending client contact details. The constructor builds one HTTP client for the configured
 * server with a 20-second timeout, plus a shared header dictionary carrying the API key, and every
 * call reuses both. Each order id sent to the API is the configured prefix, a hyphen and the order
 * GUID, so Pay, CheckStatus and Refund must get the same GUID to reach the same order. Failures
 * are logged, not rethrown; the order methods then return the parsed error body, or null when no
 * response arrived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Extensions;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models.Configurations;
using Plugin.Sdk.Extensions;
using Serilog;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Models.YandexModels;

namespace ZallaTix.Sdk.Services
{
    public class YPayClient:Interfaces.IYPayClient
    {
        private const string PaymentPath = "/api/merchant/v1/orders/quickpay/cpqr";
        private const string StatusPath = "/api/merchant/v1/orders/{0}";
        private const string RefundPath = "/api/merchant/v2/orders/{0}/refund";
        private const string ResolvePath = "/api/merchant/cash-register/v1/quickpay/resolve";

        private readonly ILogger _logger;
        private readonly IGenericHttpClient _httpClient;
        private readonly YPayConfiguration _configuration;

        /// <summary>
        /// Every request is given this same dictionary instance, so the key that SendClientInfo
        /// adds is also sent by any later call on this instance.
        /// </summary>
        private Dictionary<string, object> Headers { get; set; }
        
        public YPayClient(ILogger logger, IGenericHttpClient.Factory factory, YPayConfiguration configuration)
        {
            _configuration = configuration;
            var options = new HttpClientOptions
            {
                BaseUrl = _configuration.Server,
                Timeout = 20.Seconds()
            };
            _logger = logger;
            _httpClient = factory(options);

            // For example, a token of abc gives the header value "Api-Key abc".
            Headers = new Dictionary<string, object>
            {
                {"Authorization", $"Api-Key {_configuration.AuthorizationToken}"}
            };
        }

        public async Task<Response<PaymentResponse>> Pay(Guid orderId, decimal sum, string token,
            CancellationToken cancellationToken = default)
        {
            Clients.General.HttpClient.Models.Response<Response<PaymentResponse>> response = null;
            try
            {
                // With prefix shop, the id becomes "shop-" followed by the GUID; the literal 1 is
                // passed as the third argument of the Order constructor.
                var request = new Order($"{_configuration.OrderPrefix}-{orderId}", sum, 1, token);
                response = await _httpClient.ExecuteAsync<Response<PaymentResponse>>(r =>
                {
                    r.Body = request;
                    r.ContentType = ContentType.Json;
                    r.Method = HttpMethod.Post;
                    r.Path = PaymentPath;
                    r.Headers = Headers;
                }, cancellationToken);
                // A non-success response is turned into an exception here, so the catch block
                // handles transport errors and API errors in one place.
                return response.IsSuccess ? response.Body : throw response.Exception;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Pay Error");
                // If ExecuteAsync itself threw, response is still null and null is returned;
                // otherwise the raw body of the failed reply is parsed into the expected envelope,
                // so callers can read the API's error payload.
                return response?.BodyRaw.ConvertTo<Response<PaymentResponse>>();
            }
        }

        public async Task<Response<StatusResponse>> CheckStatus(Guid orderId, CancellationToken cancellationToken = default)
        {
            Clients.General.HttpClient.Models.Response<Response<StatusResponse>> response = null;
            try
            {
                response = await _httpClient.ExecuteAsync<Response<StatusResponse>>(r =>
                {
                    r.Method = HttpMethod.Get;
                    // Format fills {0} with the prefixed id, giving for example
                    // "/api/merchant/v1/orders/shop-" followed by the GUID.
                    r.Path = string.Format(StatusPath, $"{_configuration.OrderPrefix}-{orderId}");
                    r.Headers = Headers;
                }, cancellationToken);
                return response.IsSuccess ? response.Body : throw response.Exception;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Check status Error");
                return response?.BodyRaw.ConvertTo<Response<StatusResponse>>();
            }
        }

        public async Task<Response<RefundResponse>> Refund(Guid orderId, decimal sum, CancellationToken cancellationToken = default)
        {
            Clients.General.HttpClient.Models.Response<Response<RefundResponse>> response = null;
            try
            {
                response = await _httpClient.ExecuteAsync<Response<RefundResponse>>(r =>
                {
                    r.Body = new RefundRequest
                    {
                        BranchId = _configuration.BranchId,
                        ExternalOperationId = Guid.NewGuid().ToString(),
                        RefundAmount = sum.ToString(CultureInfo.InvariantCulture)
                    };
                    r.Method = HttpMethod.Post;
                    r.Path = string.Format(RefundPath, $"{_configuration.OrderPrefix}-{orderId}");
                    r.ContentType = ContentType.Json;
                    r.Headers = Headers;
                }, cancellationToken);
                return response.IsSuccess ? response.Body : throw response.Exception;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Check status Error");
                // This uses the same fallback as Pay: null when there is no response, the parsed
                // error body otherwise.
                return response?.BodyRaw.ConvertTo<Response<RefundResponse>>();
            }
        }

        public async Task SendClientInfo(string clientPhone, string clientEmail,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.Verbose("Sending client info: {0}", _configuration.Server);
                // Assigning through the indexer overwrites any existing value, so repeated calls
                // don't throw on a duplicate key.
                Headers["software-authorization"] = "<software-authorization-token>";
                var response = await _httpClient.ExecuteAsync<string>(r =>
                {
                    r.Method = HttpMethod.Post;
                    r.Path = ResolvePath;
                    r.Headers = Headers;
                    r.ContentType = ContentType.Json;
                    r.Body = new ResolveRequest
                    {
                        Email = clientEmail,
                        Phone = clientPhone
                    };
                }, cancellationToken);
                if (!response.IsSuccess)
                {
                    throw response.Exception;
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so the caller gets a completed task with no sign that
                // sending failed.
                _logger.Error(e, "Check status Error");
            }
        }
    }
}
