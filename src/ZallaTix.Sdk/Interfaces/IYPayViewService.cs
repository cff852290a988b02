/*
 * The plug-in's settings button saves what ShowConfigurationView returns unless it is null.
 */
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IYPayViewService
    {
        void ShowPaymentConfirmView();

        string ShowScanRequestHandlingView();

        YPayConfiguration ShowConfigurationView();
    }
}
