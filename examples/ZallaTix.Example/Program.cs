/*
 * Drives one order through the plug-in, partly by external operations called by name with JSON
 * bodies and partly by host actions, and prints every result. Main sets up a host with the order,
 * a payment type and the loaded plug-in. It then stores the token and guest contacts, prints the
 * bill, pays, returns and removes the token, listing the order's payments after each step. Call
 * prints whatever the operation returns. Run turns an exception into a printed failure line, so
 * the later steps still run.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace ZallaTix.Example
{
    /// <summary>
    /// Does the host's part: one order on the iikoFront stand-in, a token handed in by another plug-in, the bill,
    /// the payment and its return through the plug-in's payment system (the Yandex Pay stand-in on 127.0.0.1:5080).
    /// Usage: ZallaTix.Example.exe &lt;order sum&gt; &lt;token&gt;
    /// </summary>
    public static class Program
    {
        private const string ServiceName = "YandexQuickPay";

        public static void Main(string[] args)
        {
            // The sum is parsed with the invariant culture, so it is written with a dot, as in
            // 12.50, whatever the machine's locale; a missing or malformed argument throws before
            // the host exists.
            var sum = decimal.Parse(args[0], CultureInfo.InvariantCulture);
            using (var host = new FrontHost())
            {
                var order = host.AddOrder(1, sum);
                host.AddPaymentType("Yandex Pay", "ZallaTix_QuickPayment");
                host.LoadPlugin<ZallaTixPlugin>();

                // The property names are those of YPayData, so this JSON carries the order id, the
                // token from the command line and the automatic-payment flag.
                Call(host, "AddTokenToOrder", new { OrderId = order.Id, SaleToken = args[1], IsAddPaymentAutomatically = true });
                Call(host, "SendClientInformation", new { OrderId = order.Id, Phone = "+79990000000", Email = "guest@example.org" });

                // The plug-in subscribes to BillChequePrinted with AddYPaymentItem, so the listing
                // right after this shows whatever that handler added.
                host.PrintBill(order);
                PrintPayments("after the bill", order);

                // Pay and return go through Run, so if either throws, its message is printed and
                // token removal still happens.
                Run("Pay the order", () => host.PayOrder(order));
                PrintPayments("after paying", order);
                Run("Return the payment", () => host.ReturnPayment(order));
                PrintPayments("after returning", order);

                Call(host, "RemoveTokenToOrder", new { OrderId = order.Id });
                PrintPayments("after RemoveTokenToOrder", order);
            }
        }

        /// <summary>
        /// The host's answer to the operation is printed unchanged after the operation name.
        /// </summary>
        private static void Call(FrontHost host, string operationName, object data)
        {
            Console.WriteLine($"{operationName}: {host.CallExternalOperation(ServiceName, operationName, JsonConvert.SerializeObject(data))}");
        }

        private static void Run(string step, Action action)
        {
            try
            {
                action();
                Console.WriteLine($"{step}: done");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{step}: failed, {ex.Message}");
            }
        }

        /// <summary>
        /// Prints the payment count, then one line per payment with its type name, sum and
        /// processed flag.
        /// </summary>
        private static void PrintPayments(string title, IOrder order)
        {
            Console.WriteLine($"Order {order.Number}, sum {order.ResultSum}, payments {title}: {order.Payments.Count}");
            foreach (var item in order.Payments)
                Console.WriteLine($"  {item.Type.Name}: {item.Sum}, processed: {item.IsProcessed}");
        }
    }
}
