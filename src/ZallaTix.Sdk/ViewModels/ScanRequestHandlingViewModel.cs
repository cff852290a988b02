/*
 * Offers two commands. The scan command simply navigates back from the current route. The cancel
 * command reports a payment-suspended exception through the error callback before navigating back.
 * Exceptions thrown by either command are logged, and Dispose ends those subscriptions.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api.Exceptions;
using Serilog;
using Splat;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
    public class ScanRequestHandlingViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger, IDisposable
    {
        private readonly ILogger _logger;
        private readonly Action<Exception> _onError;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();


        public ScanRequestHandlingViewModel(IScreen screen, ILogger logger, Action<Exception> onError)
        {
            _logger = logger;
            _onError = onError;
            HostScreen = screen;
            ScanCheckInCommand = ReactiveCommand.CreateFromObservable(ShowScanWaitingObservable);
            CancelCommand = ReactiveCommand.CreateFromObservable(CloseObservable);

            // This replaces the field's initial empty collection, so Dispose releases exactly the
            // two error subscriptions.
            _disposables = new CompositeDisposable(
                ScanCheckInCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler),
                CancelCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler));
        }

        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanRequestHandlingViewModel));
        }

        /// <summary>
        /// Gives the router view's dispatcher when the host is an AppRouterScreen; any other host
        /// yields null, and then Close does nothing.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => nameof(ScanRequestHandlingViewModel);
        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> ScanCheckInCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        /// <summary>
        /// Close runs on the task pool and moves the navigation onto the view's dispatcher by
        /// itself.
        /// </summary>
        private IObservable<Unit> ShowScanWaitingObservable() =>
            Observable.Start(Close, RxApp.TaskpoolScheduler);

        private IObservable<Unit> CloseObservable() =>
            Observable.StartAsync(() =>
            {
                return Task.Factory.StartNew(() =>
                {
                    // The error callback is invoked before navigating back, so the caller learns
                    // of the cancellation before the screen changes.
                    _onError.Invoke(
                        new PaymentActionFailedException("Обработка оплаты Yandex quick pay, была приостановлена"));
                    Close();
                });
            }, RxApp.MainThreadScheduler);
        
        /// <summary>
        /// Navigation failures are logged and not rethrown, so both commands complete normally.
        /// </summary>
        private void Close()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                {
                    (HostScreen as AppRouterScreen)?.Router.NavigateBack.Execute();
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }
    }
}
