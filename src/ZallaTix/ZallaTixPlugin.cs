/*
 * The plug-in's entry point. It reads its settings from a JSON file beside the assembly, wires the
 * payment services in an Autofac container and hooks them into the front: a payment system, a
 * handler for every printed bill and a settings button. The constructor does all of this and adds
 * each registration to one CompositeDisposable. Dispose then undoes them together with the
 * service's Stop and the container. A configuration saved through the button is written back to
 * the same file and kept in a field that the container reads on each resolve.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using Autofac;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Interfaces;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using Serilog.Events;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Services;
using ZallaTix.Sdk.Wpf.ViewModels;

namespace ZallaTix
{
    /// <summary>
    /// Плагин быстрой оплаты Yandex Pay, создаваемый iikoFront
    /// </summary>
    public sealed class ZallaTixPlugin : IFrontPlugin
    {
        public const string ConfigurationButtonCaption = "Настройки Yandex quick pay";

        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        private readonly ILogger _logger;

        private readonly string _settingsPath;

        private YPayConfiguration _configuration;

        /// <summary>
        /// The settings path is the assembly's folder, taken from CodeBase as a local path, plus
        /// the file name.
        /// </summary>
        public ZallaTixPlugin()
            : this(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ZallaTixPlugin).Assembly.CodeBase).LocalPath), "ZallaTix.settings.json"))
        {
        }

        public ZallaTixPlugin(string settingsPath)
        {
            _settingsPath = settingsPath;
            // File.ReadAllText throws when the file is missing, so the plug-in cannot be created
            // without it; a file holding only null gives a null configuration.
            _configuration = JsonConvert.DeserializeObject<YPayConfiguration>(File.ReadAllText(settingsPath));
            // With standardErrorFromLevel at Verbose, every log event goes to standard error.
            _logger = new LoggerConfiguration()
                .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose)
                .CreateLogger();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(_logger).As<ILogger>();
            // ExternallyOwned stops Autofac from disposing the front's operation service and
            // credentials when the container is disposed.
            builder.RegisterInstance(PluginContext.Operations).As<IOperationService>().ExternallyOwned();
            builder.RegisterInstance(PluginContext.Operations.GetCredentials()).As<ICredentials>().ExternallyOwned();
            // Registered as a lambda with the default per-dependency lifetime, so every resolve
            // reads the current field and sees a newly saved configuration. Singletons that were
            // already built keep the one they got.
            builder.Register(_ => _configuration);
            // One in-memory cache is shared by the whole container.
            builder.Register(_ => new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))))
                .As<IAppCache>().SingleInstance();
            builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            // Types without SingleInstance, such as the HTTP client, the Yandex Pay client and the
            // view models below, are created anew on each resolve.
            builder.RegisterType<GenericHttpClient>().As<IGenericHttpClient>();
            builder.RegisterType<YPayClient>().As<IYPayClient>();
            builder.RegisterType<StringTransformer>().As<IStringTransformer>();
            builder.RegisterType<TransformerProcessor>().SingleInstance();
            builder.RegisterType<YPayViewService>().As<IYPayViewService>().SingleInstance();
            builder.RegisterType<YPayService>().As<IYPayService>().SingleInstance();
            builder.RegisterType<YPayPaymentProcessor>().SingleInstance();
            builder.RegisterType<PaymentConfirmViewModel>();
            builder.RegisterType<ScanRequestHandlingViewModel>();
            builder.RegisterType<ScanHandlingViewModel>();
            builder.RegisterType<YQPayConfigurationViewModel>();
            var container = builder.Build();

            // Start is called once, before the payment system and the bill subscription exist.
            var yPayService = container.Resolve<IYPayService>();
            yPayService.Start();

            // The handle from the front is kept in _disposables, so disposing the plug-in disposes
            // the registration.
            PluginContext.Operations.RegisterPaymentSystem(container.Resolve<YPayPaymentProcessor>())
                .DisposeWith(_disposables);
            // Each printed bill triggers AddYPaymentItem with that bill's order, operation service
            // and view manager; the returned bool is not used.
            PluginContext.Notifications.BillChequePrinted
                .Subscribe(bill => yPayService.AddYPaymentItem(bill.order, bill.operationService, bill.viewManager))
                .DisposeWith(_disposables);
            // The view service is resolved on each button press and handed to ShowConfiguration.
            PluginContext.Integration.AddButton(ConfigurationButtonCaption,
                    _ => ShowConfiguration(container.Resolve<IYPayViewService>()))
                .DisposeWith(_disposables);
            // A CompositeDisposable disposes its items in the order they were added. Stop
            // therefore runs after the payment system, the bill subscription and the button are
            // released, and before the container is disposed.
            Disposable.Create(yPayService.Stop).DisposeWith(_disposables);
            container.DisposeWith(_disposables);
        }

        /// <summary>
        /// A null from the dialog means there is nothing to save. The file is written before the
        /// field changes, so a failed write leaves the old configuration in use. Any exception is
        /// logged, not thrown.
        /// </summary>
        private void ShowConfiguration(IYPayViewService viewService)
        {
            try
            {
                var configuration = viewService.ShowConfigurationView();
                if (configuration == null)
                    return;

                File.WriteAllText(_settingsPath, JsonConvert.SerializeObject(configuration, Formatting.Indented));
                _configuration = configuration;
                _logger.Information("Configuration yandex quick pay is saved to {path}", _settingsPath);
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Error(ex, "Error while saving configuration yandex quick pay");
            }
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
