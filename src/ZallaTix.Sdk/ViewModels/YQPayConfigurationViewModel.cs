/*
 * Lets the user edit the quick-pay server, authorization token, branch id and order prefix,
 * starting from the values of a given configuration. Saving builds a new configuration from the
 * current field values, passes it to the supplied handler and navigates back. Closing only
 * navigates back. Navigation is run on the router view's dispatcher.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Splat;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Wpf.ViewModels
{
    public class YQPayConfigurationViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger, IDisposable
    {
        private readonly ILogger _logger;
        private readonly Action<Exception> _onError;
        private readonly Action<YPayConfiguration> _configurationHandle;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => nameof(YQPayConfigurationViewModel);
        public IScreen HostScreen { get; }
        
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        
        /// <summary>
        /// Fody adds change notification to these properties, so bound controls and the view model
        /// stay in sync.
        /// </summary>
        [Reactive] public string Server { get; set; }
        [Reactive] public string AuthorizationToken { get; set; }
        [Reactive] public string BranchId { get; set; }
        [Reactive] public string OrderPrefix { get; set; }

        public YQPayConfigurationViewModel(IScreen screen, ILogger logger, YPayConfiguration configuration, Action<YPayConfiguration> configurationHandle, Action<Exception> onError)
        {
            HostScreen = screen;
            _onError = onError;
            _configurationHandle = configurationHandle;
            // The logger comes from the static Serilog Log and is tagged with this type, instead
            // of coming from the logger parameter.
            _logger = Log.ForContext<YQPayConfigurationViewModel>();
            
            Server = configuration.Server;
            BranchId = configuration.BranchId;
            OrderPrefix = configuration.OrderPrefix;
            AuthorizationToken = configuration.AuthorizationToken;

            // Both commands are added to the disposables, so Dispose tears them down together with
            // the view model.
            SaveCommand = ReactiveCommand.CreateFromObservable(SaveHandle).DisposeWith(_disposables);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseHandle).DisposeWith(_disposables);
        }
        
        private IObservable<Unit> CloseHandle() => Observable.Start(Close, RxApp.MainThreadScheduler);
        
        private IObservable<Unit> SaveHandle() => Observable.Start(() =>
        {
            // A new object is built on each save, and this code does not modify the configuration
            // passed to the constructor.
            var config = new YPayConfiguration
            {
                Server = Server,
                AuthorizationToken = AuthorizationToken,
                BranchId = BranchId,
                OrderPrefix = OrderPrefix
            };

            // Only the branch id and order prefix are logged; the server and the token stay out of
            // the log.
            _logger.Information("[D] Saving configuration yandex quick pay: {BranchId}, {OrderPrefix}", config.BranchId, config.OrderPrefix);

            _configurationHandle.Invoke(config);

            // Close runs after the handler, so if the handler throws, navigation is skipped and
            // the exception becomes an error of the save command.
            Close();

        }, RxApp.MainThreadScheduler);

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

        public void Dispose() => _disposables?.Dispose();
    }
}
