/*
 * Collects keyboard text that reaches the router view into a buffer and treats it as one scanned
 * code once input has been quiet for more than 900 ms. The text-input handler appends characters
 * and starts a timer. The timer's Elapsed handler runs on a timer thread and passes a buffer of at
 * least three characters to the scan callback, then navigates back. The close command instead
 * reports a payment-suspended exception through the error callback and then navigates back.
 * Dispose releases the command subscription and detaches the text handler.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using Resto.Front.Api.Exceptions;
using Serilog;
using Splat;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
    public class ScanHandlingViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger, IDisposable
    {
        private readonly ILogger _logger;
        private readonly Action<Exception> _onError;
        private readonly Action<String> _scanValue;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// This value is both the longest gap allowed between characters of one scan and the
        /// timer's tick interval.
        /// </summary>
        private readonly TimeSpan _delay = TimeSpan.FromMilliseconds(900);
        private readonly Timer _processBarcodeTimer;

        private string _barcode;
        /// <summary>
        /// Holds the timestamp of the previous text event in milliseconds; zero means no event has
        /// arrived yet.
        /// </summary>
        private int _lastTs;
        private DateTime _lastKeystroke = DateTime.MinValue;
        private readonly StringBuilder _buffer = new StringBuilder();

        public ScanHandlingViewModel(IScreen screen, ILogger logger, Action<String> scanValue, Action<Exception> onError)
        {
            _logger = logger;
            _scanValue = scanValue;
            _onError = onError;
            HostScreen = screen;

            // The handler is attached only if the host is an AppRouterScreen that already has a
            // view at construction time. Otherwise no text is ever collected.
            if (View != null)
            {
                View.TextInput += OnTextInput;
            }
            
            _processBarcodeTimer = new Timer(_delay.TotalMilliseconds);
            _processBarcodeTimer.Elapsed += Elapsed;
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable); 
            CloseCommand.ThrownExceptions.Subscribe(CommandThrownExceptionsHandler).DisposeWith(_disposables);
        }
        
        private void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text that contains a carriage return is dropped, so an Enter keystroke sent after
            // the code never reaches the buffer.
            if (e.Text.Contains("\r"))
            {
                return;
            }
            
            if (_lastTs != 0)
            {
                // A gap longer than the delay starts a new code. For events at 1000 and 2000 ms
                // the gap is 1000 > 900, so the earlier characters are discarded before the new
                // one is appended.
                if (e.Timestamp - _lastTs > _delay.Milliseconds)
                {
                    _buffer.Clear();
                }
            }
            
            _lastTs = e.Timestamp;
            _lastKeystroke = DateTime.Now;
            _buffer.Append(e.Text);
            
            if (!_processBarcodeTimer.Enabled)
            {
                _processBarcodeTimer.Start();
            }
        }
        
        private void Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer ticks every 900 ms but processes the buffer only once the last keystroke
            // is more than 900 ms old. If the last key comes 500 ms after the timer starts, the
            // 900 ms tick sees a 400 ms gap and waits. The 1800 ms tick then sees 1300 ms and
            // processes the buffer.
            if (e.SignalTime - _lastKeystroke > _delay)
            {
                try
                {
                    _processBarcodeTimer.Stop();
                    
                    // Returning early still runs the finally block, so short noise is cleared from
                    // the buffer too.
                    if (_buffer.Length < 3)
                    {
                        return;
                    }
                
                    _barcode = _buffer.ToString();
                    
                    Log.Information("[D] Barcode scanned: {Barcode}", _barcode);
                    
                    OnScan(_barcode);
                }
                finally
                {
                    _buffer.Clear();
                    _barcode = String.Empty;
                    _lastKeystroke = e.SignalTime;
                }
            }
        }

        
        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, "[{view}] failed execute command", nameof(ScanHandlingViewModel));
        }
        
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View?.Dispatcher;
        
        private AppRouter View => (HostScreen as AppRouterScreen)?.View;

        public string UrlPathSegment => nameof(ScanHandlingViewModel);
        public IScreen HostScreen { get; }
        
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        
        private void OnScan(string scanValue)
        {
            try
            {
                _scanValue.Invoke(scanValue);
                // Navigation back happens only after the callback returns normally. If the
                // callback throws, Close is skipped and the exception is logged.
                Close();
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private void Close()
        {
            try
            {
                // NavigateBack is run on the view's dispatcher because Close is reached from timer
                // and task-pool threads. When there is no view, nothing happens.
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
        
        private IObservable<Unit> CloseObservable() =>
            Observable.StartAsync(() =>
            {
                return Task.Factory.StartNew(() =>
                {
                    _onError.Invoke(
                        new PaymentActionFailedException("Обработка оплаты Yandex quick pay, была приостановлена"));
                    Close();
                });
            }, RxApp.MainThreadScheduler);
        
        public void Dispose()
        {
            _disposables?.Dispose();
            if (View != null)
            {
                View.TextInput -= OnTextInput;
            }
        }
    }
}
