/*
 * A routed view model for the confirmation screen with two commands, each of which ends by calling
 * the host router's NavigateBack on the view's dispatcher. Confirm only does that, on the task
 * pool. Cancel first reports a CancellationOperationException through the onError callback given
 * to the constructor, then does the same. Exceptions thrown by either command are logged rather
 * than rethrown, and Dispose ends those two log subscriptions.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Serilog;
using Splat;
using ZallaTix.Sdk.Exceptions;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
    public class PaymentConfirmViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger, IDisposable
    {
        private readonly ILogger _logger;
        private readonly Action<Exception> _onError;
        private readonly CompositeDisposable _disposables;

        public PaymentConfirmViewModel(IScreen screen, ILogger logger, Action<Exception> onError)
        {
            _logger = logger;
            _onError = onError;
            HostScreen = screen;
            ConfirmCommand = ReactiveCommand.CreateFromObservable(ConfirmObservable);
            CancelCommand = ReactiveCommand.CreateFromObservable(CloseObservable);

            // Observing ThrownExceptions keeps ReactiveUI from sending a command's failure to its
            // default handler, which would rethrow it.
            _disposables = new CompositeDisposable(
                ConfirmCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler),
                CancelCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler));
        }

        private void CommandThrownExceptionsHandler(Exception ex)
        {
            // Logs with the view model's name as the view property; the exception goes no further.
            _logger?.Error(ex, "[{view}] failed execute command", nameof(PaymentConfirmViewModel));
        }

        /// <summary>
        /// Null when the host screen is not an AppRouterScreen, and then Close does nothing.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => nameof(PaymentConfirmViewModel);
        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        /// <summary>
        /// Close runs on a task pool thread here, which is why it goes through the view's
        /// dispatcher.
        /// </summary>
        private IObservable<Unit> ConfirmObservable() =>
            Observable.Start(Close, RxApp.TaskpoolScheduler);

        /// <summary>
        /// The error callback is invoked before Close, so the caller learns of the cancellation
        /// before the screen is left.
        /// </summary>
        private IObservable<Unit> CloseObservable() =>
            Observable.StartAsync(() =>
            {
                return Task.Factory.StartNew(() =>
                {
                    _onError.Invoke(
                        new CancellationOperationException("Добавление оплаты Yandex quick pay отменено кассиром"));
                    Close();
                });
            }, RxApp.MainThreadScheduler);

        private void Close()
        {
            try
            {
                // Dispatcher.Invoke blocks until the delegate has run on the UI thread; an
                // exception from it is logged here and never reaches the command.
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
