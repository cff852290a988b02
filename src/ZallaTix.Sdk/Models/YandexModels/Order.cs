/*
 * Builds the body of a quick-pay order made from a guest's QR code. It has one cart line for the
 * whole sum, the same amount on that line and in the cart total, the token as the quick-pay
 * session, and roubles as the currency. The constructor fills everything, and the top-level
 * properties are get-only.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ZallaTix.Sdk.Models.YandexModels
{
    /// <summary>
    /// Заказ быстрой оплаты по QR-коду гостя (cpqr)
    /// </summary>
    public class Order
    {
        public Order(string orderId, decimal sum, int count, string token)
        {
            // Two decimals and a dot whatever the culture: a sum of 1234.5 becomes "1234.50".
            var amount = sum.ToString("0.00", CultureInfo.InvariantCulture);
            OrderId = orderId;
            QuickpaySession = token;
            // The order id doubles as the product id of the single line, and count only sets the
            // line's quantity without multiplying the amount: sum 300 with count 2 still gives
            // "300.00" as both the line total and the cart total.
            Cart = new Cart
            {
                Items = new List<CartItem>
                {
                    new CartItem { ProductId = orderId, Title = "Оплата заказа", Quantity = new Quantity { Count = count }, Total = amount }
                },
                Total = new CartTotal { Amount = amount }
            };
        }

        public string OrderId { get; }

        public string CurrencyCode { get; } = "RUB";

        public Cart Cart { get; }

        public string QuickpaySession { get; }
    }

    public class Cart
    {
        public List<CartItem> Items { get; set; }

        public CartTotal Total { get; set; }
    }

    public class CartItem
    {
        public string ProductId { get; set; }

        public string Title { get; set; }

        public Quantity Quantity { get; set; }

        public string Total { get; set; }
    }

    public class Quantity
    {
        public int Count { get; set; }
    }

    public class CartTotal
    {
        public string Amount { get; set; }
    }
}
