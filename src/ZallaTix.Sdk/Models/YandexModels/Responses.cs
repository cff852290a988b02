/*
 * Shapes of the data part of Response<T> for order creation, order status and refund. Amounts
 * arrive as strings and statuses as plain text rather than enums, so callers parse and compare
 * them themselves.
 */
namespace ZallaTix.Sdk.Models.YandexModels
{
    /// <summary>
    /// PaymentResponse and StatusResponse have the same shape, an order with its id, amount and
    /// payment status.
    /// </summary>
    public class PaymentResponse
    {
        public OrderInfo Order { get; set; }
    }

    public class StatusResponse
    {
        public OrderInfo Order { get; set; }
    }

    public class OrderInfo
    {
        public string OrderId { get; set; }

        /// <summary>
        /// The amount is text such as "300.00", so it needs parsing with a dot separator before any
        /// arithmetic.
        /// </summary>
        public string OrderAmount { get; set; }

        /// <summary>
        /// PENDING, AUTHORIZED, CAPTURED, VOIDED, REFUNDED, CONFIRMED, PARTIALLY_REFUNDED, FAILED
        /// </summary>
        public string PaymentStatus { get; set; }
    }

    public class RefundResponse
    {
        public RefundOperation Operation { get; set; }
    }

    public class RefundOperation
    {
        public string OperationId { get; set; }

        public string ExternalOperationId { get; set; }

        public string Amount { get; set; }

        /// <summary>
        /// PENDING, SUCCESS, FAIL
        /// </summary>
        public string Status { get; set; }
    }
}
