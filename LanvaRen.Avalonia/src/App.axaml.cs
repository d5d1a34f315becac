using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Alvonix.Analytics;
using Alvonix.Telephony;
using LanvaRen.Avalonia.Utils;
using LanvaRen.Avalonia.ViewModels;
using LanvaRen.Avalonia.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace LanvaRen.Avalonia;

public partial class App : Application
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Tag", nameof(App));

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Builds the services, creates the light and analytics listeners before TAPI opens its lines so
    /// they see them, starts TAPI and shows the main window. The tray icon keeps the app reachable
    /// while the window is hidden.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        var collection = new ServiceCollection();
        collection.AddCommonServices();
        var services = collection.BuildServiceProvider();

        services.GetRequiredService<DeviceController>();
        services.GetRequiredService<AnalyticsEventService>();

        var tapiClient = services.GetRequiredService<TapiClient>();
        if (!tapiClient.Start())
            Log.Warning("TAPI could not be started; no lines are monitored");

        services.GetRequiredService<AnalyticsClient>().Send(AnalyticsEvents.RootRoute, AnalyticsEvents.ApplicationStarted);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow(services)
            {
                DataContext = services.GetRequiredService<MainWindowViewModel>()
            };
            desktop.Exit += (_, _) => tapiClient.Stop();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowMainWindow()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return;

        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void TrayIcon_OnClicked(object? sender, EventArgs e) => ShowMainWindow();

    private void Show_OnClick(object? sender, EventArgs e) => ShowMainWindow();

    private void Exit_OnClick(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
