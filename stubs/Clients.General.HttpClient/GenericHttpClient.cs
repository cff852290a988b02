// Stand-in for Clients.General.HttpClient, the maker's HTTP client (not served): sends a request over
// System.Net.Http with the body as JSON, and answers with the raw body, the body read from it and the outcome.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.HttpClient.Extensions;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Clients.General.HttpClient
{
    public enum ContentType
    {
        Json
    }

    public class GenericHttpClient : IGenericHttpClient
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly System.Net.Http.HttpClient _client;

        public GenericHttpClient(HttpClientOptions options)
        {
            _client = new System.Net.Http.HttpClient { BaseAddress = new Uri(options.BaseUrl), Timeout = options.Timeout };
        }

        public async Task<Response<T>> ExecuteAsync<T>(Action<Request> configure, CancellationToken cancellationToken = default)
        {
            var request = new Request { Method = HttpMethod.Get };
            configure(request);
            var response = new Response<T>();
            try
            {
                var message = new HttpRequestMessage(request.Method, request.Path);
                foreach (var header in request.Headers ?? new Dictionary<string, object>())
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value?.ToString());
                if (request.Body != null)
                    message.Content = new StringContent(JsonConvert.SerializeObject(request.Body, JsonSettings), Encoding.UTF8, "application/json");

                using (var answer = await _client.SendAsync(message, cancellationToken))
                {
                    response.BodyRaw = await answer.Content.ReadAsStringAsync();
                    response.IsSuccess = answer.IsSuccessStatusCode;
                    if (!response.IsSuccess)
                        response.Exception = new HttpRequestException($"{(int)answer.StatusCode} {answer.ReasonPhrase}: {response.BodyRaw}");
                    response.Body = typeof(T) == typeof(string) ? (T)(object)response.BodyRaw : response.BodyRaw.ConvertTo<T>();
                }
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.Exception = ex;
            }

            return response;
        }
    }
}

namespace Clients.General.HttpClient.Interfaces
{
    public interface IGenericHttpClient
    {
        delegate IGenericHttpClient Factory(HttpClientOptions options);

        Task<Response<T>> ExecuteAsync<T>(Action<Request> configure, CancellationToken cancellationToken = default);
    }
}

namespace Clients.General.HttpClient.Models
{
    public class Request
    {
        public object Body { get; set; }

        public ContentType ContentType { get; set; }

        public HttpMethod Method { get; set; }

        public string Path { get; set; }

        public Dictionary<string, object> Headers { get; set; }
    }

    public class Response<T>
    {
        public bool IsSuccess { get; set; }

        public T Body { get; set; }

        public string BodyRaw { get; set; }

        public Exception Exception { get; set; }
    }
}

namespace Clients.General.HttpClient.Models.Configurations
{
    public class HttpClientOptions
    {
        public string BaseUrl { get; set; }

        public TimeSpan Timeout { get; set; }
    }
}

namespace Clients.General.HttpClient.Extensions
{
    public static class StringExtensions
    {
        public static T ConvertTo<T>(this string value) =>
            string.IsNullOrEmpty(value) ? default : JsonConvert.DeserializeObject<T>(value);
    }
}
