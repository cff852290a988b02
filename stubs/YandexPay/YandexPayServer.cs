// Stand-in for the Yandex Pay merchant API (a payment service, not rebuilt): the four paths that YPayClient calls,
// on 127.0.0.1, with orders kept in memory. Every answer is the API's envelope, built from the request and what is stored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YandexPay
{
    public sealed class YandexPayServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        private readonly string _apiKey;

        private readonly Dictionary<string, StoredOrder> _orders = new Dictionary<string, StoredOrder>();

        public YandexPayServer(int port, string apiKey)
        {
            _apiKey = apiKey;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            using (var server = new YandexPayServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine($"Yandex Pay stand-in listens on 127.0.0.1:{args[0]}");
                Task.Delay(-1).Wait();
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    (int code, JObject body) answer;
                    try
                    {
                        answer = Answer(context.Request);
                    }
                    catch (JsonException ex)
                    {
                        answer = Fail(400, "INVALID_REQUEST", ex.Message);
                    }

                    var (code, body) = answer;
                    var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    context.Response.StatusCode = code;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();

        private (int code, JObject body) Answer(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != "Api-Key " + _apiKey)
                return Fail(401, "AUTHENTICATION_ERROR", "Api-Key is wrong or missing");

            var body = request.HasEntityBody ? JObject.Parse(new StreamReader(request.InputStream).ReadToEnd()) : new JObject();
            var path = request.Url.AbsolutePath;
            Match match;

            if (request.HttpMethod == "POST" && path == "/api/merchant/v1/orders/quickpay/cpqr")
                return CreateOrder(body);
            if (request.HttpMethod == "GET" && (match = Regex.Match(path, "^/api/merchant/v1/orders/([^/]+)$")).Success)
                return _orders.TryGetValue(match.Groups[1].Value, out var order)
                    ? Success(new JObject { ["order"] = order.ToJson() })
                    : Fail(404, "ORDER_NOT_FOUND", "Order is not found");
            if (request.HttpMethod == "POST" && (match = Regex.Match(path, "^/api/merchant/v2/orders/([^/]+)/refund$")).Success)
                return Refund(match.Groups[1].Value, body);
            if (request.HttpMethod == "POST" && path == "/api/merchant/cash-register/v1/quickpay/resolve")
                return string.IsNullOrEmpty(request.Headers["software-authorization"])
                    ? Fail(401, "AUTHENTICATION_ERROR", "software-authorization is missing")
                    : Success(new JObject());

            return Fail(404, "NOT_FOUND", $"{request.HttpMethod} {path} is not found");
        }

        private (int, JObject) CreateOrder(JObject body)
        {
            var orderId = (string)body["orderId"];
            if (string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty((string)body["quickpaySession"]))
                return Fail(400, "INVALID_REQUEST", "orderId and quickpaySession are required");
            if (_orders.ContainsKey(orderId))
                return Fail(409, "ORDER_ALREADY_EXISTS", $"Order {orderId} already exists");

            var order = new StoredOrder { OrderId = orderId, Amount = ParseAmount(body["cart"]?["total"]?["amount"]) };
            _orders.Add(orderId, order);
            return Success(new JObject { ["order"] = order.ToJson() });
        }

        private (int, JObject) Refund(string orderId, JObject body)
        {
            if (!_orders.TryGetValue(orderId, out var order))
                return Fail(404, "ORDER_NOT_FOUND", "Order is not found");

            var amount = ParseAmount(body["refundAmount"]);
            if (amount <= 0 || order.Refunded + amount > order.Amount)
                return Fail(400, "INVALID_AMOUNT", $"Refund {FormatAmount(amount)} exceeds what is left of {FormatAmount(order.Amount - order.Refunded)}");

            order.Refunded += amount;
            return Success(new JObject
            {
                ["operation"] = new JObject
                {
                    ["operationId"] = Guid.NewGuid().ToString(),
                    ["externalOperationId"] = body["externalOperationId"],
                    ["amount"] = FormatAmount(amount),
                    ["status"] = "SUCCESS"
                }
            });
        }

        private static decimal ParseAmount(JToken amount) =>
            decimal.TryParse((string)amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;

        private static string FormatAmount(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        private static (int, JObject) Success(JObject data) =>
            (200, new JObject { ["status"] = "success", ["code"] = 200, ["data"] = data });

        private static (int, JObject) Fail(int code, string reasonCode, string reason) =>
            (code, new JObject { ["status"] = "fail", ["code"] = code, ["reasonCode"] = reasonCode, ["reason"] = reason });

        private sealed class StoredOrder
        {
            public string OrderId { get; set; }

            public decimal Amount { get; set; }

            public decimal Refunded { get; set; }

            public JObject ToJson() => new JObject
            {
                ["orderId"] = OrderId,
                ["orderAmount"] = FormatAmount(Amount),
                ["paymentStatus"] = Refunded == 0 ? "CAPTURED" : Refunded == Amount ? "REFUNDED" : "PARTIALLY_REFUNDED"
            };
        }
    }
}
