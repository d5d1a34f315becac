using System;
using Avalonia;
using Avalonia.Controls;
using LanvaRen.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace LanvaRen.Avalonia.Views;

public partial class MainWindow : Window
{
    private readonly ApplicationConfig _appConfig;

    public MainWindow(IServiceProvider services)
    {
        _appConfig = services.GetRequiredService<ApplicationConfig>();

        if (_appConfig.ConfigDocument.StartMinimized)
        {
            // Set initial state before the window renders so there's no one-frame flash
            WindowState = WindowState.Minimized;

            // Only hide to tray — if minimize-to-tray is off, leave it at the taskbar
            if (_appConfig.ConfigDocument.MinimizeToTray)
                ShowActivated = false; // avoid stealing focus on startup
        }

        // Wire up close/minimise behaviour based on config
        // Hide AFTER the first frame so the window fully initialises first
        Opened += OnOpened;

        Closing += OnClosing;
        this.GetObservable(WindowStateProperty).Subscribe(OnWindowStateChanged);

        InitializeComponent();
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Opened fires again each time the window is re-shown from the tray; unsubscribing keeps a
        // restored window from being hidden again.
        Opened -= OnOpened;

        // Only hide to tray if StartMinimized AND MinimizeToTray are both enabled.
        // If MinimizeToTray is off, the window stays at the taskbar in its minimized state.
        if (_appConfig.ConfigDocument.StartMinimized && _appConfig.ConfigDocument.MinimizeToTray)
            HideToTray();
    }

    private void OnWindowStateChanged(WindowState state)
    {
        // The setting is read at each state change, so toggling it takes effect without reopening
        // the window.
        if (!_appConfig.ConfigDocument.MinimizeToTray) return;
        if (state == WindowState.Minimized)
            HideToTray();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_appConfig.ConfigDocument.CloseToTray) return;
        // Cancelling keeps the window alive so it can be shown again from the tray; without it the
        // window would actually close.
        e.Cancel = true;
        HideToTray();
    }

    private void HideToTray()
    {
        Hide();
    }
}
