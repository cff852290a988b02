/*
 * Contract for the payment service: keeping a quick-pay token on an order, adding or removing the
 * payment item, showing confirmation, and a Start/Stop lifetime. ZallaTixPlugin calls Start once
 * after building its container and runs Stop when it is disposed. It also calls AddYPaymentItem
 * for each printed bill. Token members come in pairs that take an order, its id or a YPayData.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayService
    {
        void ShowPaymentConfirmView(IOrder order, IOperationService operationService = null);

        string GetToken(IOrder order, IOperationService operationService);

        void AddYToken(IOrder order, string token, IOperationService operationService);

        void AddYToken(YPayData data, IOperationService operationService);

        void RemoveYToken(IOrder order, bool removePaymentItem, IOperationService operationService);

        void RemoveYToken(Guid orderId, bool removePaymentItem, IOperationService operationService);

        bool AddYPaymentItem(IOrder order, IOperationService operationService, IViewManager viewManager);

        Guid? AddYOrderId(IOrder order, IOperationService operationService);

        Guid? GetOrderId(IOrder order, IOperationService operationService);

        void Start();

        void Stop();
    }
}
