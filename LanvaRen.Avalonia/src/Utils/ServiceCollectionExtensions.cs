/*
 * Registers the app's shared services in one call: the HTTP client factory, Serilog-backed
 * logging, and singletons for config, telephony, devices, the LED controller and analytics. View
 * models are transient, so each resolve returns a new instance. The container builds a singleton
 * only when it is first resolved.
 */
using LanvaRen.Avalonia.ViewModels;
using LanvaRen.Settings;
using Alvonix.Devices;
using Alvonix.Analytics;
using Alvonix.Telephony;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace LanvaRen.Avalonia.Utils;

public static class ServiceCollectionExtensions
{
    public static void AddCommonServices(this IServiceCollection collection)
    {
        collection.AddHttpClient();
        collection.AddLogging(loggingBuilder => loggingBuilder.AddSerilog());
        // Config is rooted at the application's base directory.
        collection.AddSingleton(_ => new ApplicationConfig(AppDomain.CurrentDomain.BaseDirectory));
        collection.AddSingleton<TapiClient>();
        collection.AddSingleton<DeviceManager>();
        // DeviceController resolves ApplicationConfig, AnalyticsClient, TapiClient and
        // DeviceManager in its constructor, so all four must be registered here.
        collection.AddSingleton<DeviceController>();
        collection.AddSingleton<AnalyticsEventService>();

        // Built through a factory because the constructor also takes an app id string and a
        // product name, which the container cannot supply.
        collection.AddSingleton(serviceProvider => new AnalyticsClient(
            serviceProvider.GetRequiredService<IHttpClientFactory>(),
            "YOUR_ANALYTICS_APP_ID",
            "LanvaRen",
            serviceProvider.GetRequiredService<ILogger<AnalyticsClient>>()));

        collection.AddTransient<MainWindowViewModel>();
        collection.AddTransient<SettingsPageViewModel>();
        collection.AddTransient<MonitoredLinesPageViewModel>();
        collection.AddTransient<StatusSignalsPageViewModel>();
        collection.AddTransient<DevicesPageViewModel>();
    }
}
