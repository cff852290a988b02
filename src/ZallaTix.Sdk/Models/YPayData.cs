using System;
using Newtonsoft.Json;

namespace ZallaTix.Sdk.Models
{
    /// <summary>
    /// Токен быстрой оплаты, сохраняемый во временном атрибуте заказа
    /// </summary>
    public class YPayData
    {
        public Guid OrderId { get; set; }

        public string SaleToken { get; set; }

        public bool IsAddPaymentAutomatically { get; set; }

        public bool IsShowNotificationBeforeAddPayment { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}
