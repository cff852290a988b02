/*
 * The outcome of an external command, counted as a success unless IsSuccess is set to false.
 */
namespace ZallaTix.Sdk.Models
{
    public class ResultExternalCommand
    {
        public bool IsSuccess { get; set; } = true;

        public string ErrorMessage { get; set; }
    }
}
