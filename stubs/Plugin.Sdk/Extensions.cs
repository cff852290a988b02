// Stand-in for Plugin.Sdk, the maker's plug-in SDK (not served): its extensions that the plug-in calls.
using System;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Extensions
{
    public static class SdkExtensions
    {
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);

        public static TimeSpan Days(this int value) => TimeSpan.FromDays(value);

        /// <summary>Marks the events of this logger as ones that are not sent to Sentry.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);

        public static IDisposable DisposeWith(this IDisposable disposable, CompositeDisposable disposables)
        {
            disposables.Add(disposable);
            return disposable;
        }
    }
}

namespace Plugin.Sdk.Extensions.Operations
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Registers an external operation of the host: its JSON data is read as <typeparamref name="TIn"/>,
        /// and the callback's <typeparamref name="TOut"/> is answered as JSON.
        /// </summary>
        public static IDisposable RegisterExternalOperation<TIn, TOut>(this IOperationService operationService,
            string serviceName, string operationName, Func<(TIn, string, int, Guid), TOut> callback, ILogger logger)
        {
            return operationService.RegisterExternalOperation(serviceName, operationName, data =>
            {
                try
                {
                    var result = callback((JsonConvert.DeserializeObject<TIn>(data), serviceName, 0, Guid.Empty));
                    return JsonConvert.SerializeObject(result);
                }
                catch (Exception ex)
                {
                    logger.WithoutSentry().Error(ex, "Error while executing external operation {operation}", operationName);
                    throw;
                }
            });
        }
    }
}
