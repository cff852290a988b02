/*
 * Holds four string settings as plain properties, with no defaults or validation.
 */
namespace ZallaTix.Sdk.Models
{
    public class YPayConfiguration
    {
        public string Server { get; set; }

        public string AuthorizationToken { get; set; }

        public string BranchId { get; set; }

        public string OrderPrefix { get; set; }
    }
}
