/*
 * Request bodies: a refund keyed by branch and external operation id with its amount as text, and
 * guest contacts for the resolve call.
 */
namespace ZallaTix.Sdk.Models.YandexModels
{
    public class RefundRequest
    {
        public string BranchId { get; set; }

        public string ExternalOperationId { get; set; }

        public string RefundAmount { get; set; }
    }

    public class ResolveRequest
    {
        public string Email { get; set; }

        public string Phone { get; set; }
    }
}
