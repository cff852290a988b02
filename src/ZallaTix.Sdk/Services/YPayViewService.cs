/*
 * Shows the quick-payment dialogs through the dialog service and turns their callbacks into return
 * values or exceptions. Each method passes local functions as named parameters to the dialog, lets
 * them capture an error or a result while the dialog is shown, and checks the captured values
 * after ShowDialog returns.
 */
using System;
using System.Windows.Forms;
using Autofac;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Serilog;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix.Sdk.Services
{
    public class YPayViewService : IYPayViewService
    {
        private readonly IDialogService _dialogService;

        private readonly ILogger _logger;

        public YPayViewService(IDialogService dialogService,
            ILogger logger)
        {
            _dialogService = dialogService;
            _logger = logger;
        }

        public void ShowPaymentConfirmView()
        {
            // Any error the dialog reports through onError is captured here and rethrown after
            // ShowDialog returns, so the caller sees it as if the dialog had thrown.
            Exception exception = null;

            void OnError(Exception ex)
            {
                exception = ex;
            }

            _dialogService.ShowDialog<PaymentConfirmViewModel>(ProcessAttachingType.Standard, null,
                new NamedParameter("onError", (Action<Exception>)OnError));

            if (exception != null)
                throw exception;
        }

        public string ShowScanRequestHandlingView()
        {
            Exception exception = null;

            void OnError(Exception ex)
            {
                exception = ex;
            }

            // The request dialog must finish without error before the scan dialog opens; an error
            // from it stops the method.
            _dialogService.ShowDialog<ScanRequestHandlingViewModel>(ProcessAttachingType.Standard, null,
                new NamedParameter("onError", (Action<Exception>)OnError));

            if (exception != null)
                throw exception;

            string scanValue = null;

            void OnScan(string message)
            {
                scanValue = message;
            }

            // The same OnError serves both dialogs; the scanned text arrives through scanValue and
            // stays null if none is reported.
            _dialogService.ShowDialog<ScanHandlingViewModel>(ProcessAttachingType.Standard, null,
                new NamedParameter("onError", (Action<Exception>)OnError),
                new NamedParameter("scanValue", (Action<string>)OnScan));

            if (exception != null)
                throw exception;

            return scanValue;
        }

        public YPayConfiguration ShowConfigurationView()
        {
            Exception exception = null;

            void OnError(Exception ex)
            {
                exception = ex;
            }

            YPayConfiguration config = null;

            void OnCompleted(YPayConfiguration conf)
            {
                config = conf;
            }

            _dialogService.ShowDialog<YQPayConfigurationViewModel>(ProcessAttachingType.Standard, null,
                new NamedParameter("onError", (Action<Exception>)OnError),
                new NamedParameter("configurationHandle", (Action<YPayConfiguration>)OnCompleted));

            if (exception != null)
                throw exception;

            // Null when the dialog completes without calling configurationHandle.
            return config;
        }
    }
}
