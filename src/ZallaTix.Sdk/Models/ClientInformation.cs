using System;
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Контакты гостя для чека Yandex Pay
    /// </summary>
    public class ClientInformation
    {
        public Guid OrderId { get; set; }

        public string Phone { get; set; }

        public string Email { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}
