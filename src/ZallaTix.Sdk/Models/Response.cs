namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Ответ Yandex Pay: status "success" с data, либо "fail" с reasonCode и reason
    /// </summary>
    public class Response<T>
    {
        public string Status { get; set; }

        public int Code { get; set; }

        public T Data { get; set; }

        public string ReasonCode { get; set; }

        public string Reason { get; set; }
    }
}
