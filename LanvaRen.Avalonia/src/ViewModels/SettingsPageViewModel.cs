/*
 * Binds four application settings to toggles and, on each change, persists or applies the setting,
 * then sends a change event and a persisted property to analytics on the settings route.
 * Minimize-to-tray, close-to-tray and start-minimized live in the application config document and
 * are saved with RequestSave; start-with-Windows has no config entry and is instead the presence
 * of a shortcut named LanvaRen.lnk in the user's Startup folder. The constructor sets the backing
 * fields directly, so loading the initial values fires none of the change handlers.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using LanvaRen.Avalonia.Utils;
using LanvaRen.Settings;
using Alvonix.Analytics;
using Microsoft.Extensions.DependencyInjection;

namespace LanvaRen.Avalonia.ViewModels;

public partial class SettingsPageViewModel : ViewModelBase
{
    private const string ShortcutName = "LanvaRen.lnk";
    private static readonly string StartupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
    private readonly ApplicationConfig _appConfig;
    private readonly AnalyticsClient _analyticsClient;

    [ObservableProperty]
    private bool _minimizeToTray;
    [ObservableProperty]
    private bool _closeToTray;
    [ObservableProperty]
    private bool _startWithWindows;
    [ObservableProperty]
    private bool _startMinimized;

    public SettingsPageViewModel(IServiceProvider services)
    {
        _appConfig = services.GetRequiredService<ApplicationConfig>();
        _analyticsClient = services.GetRequiredService<AnalyticsClient>();
        _minimizeToTray = _appConfig.ConfigDocument.MinimizeToTray;
        _closeToTray = _appConfig.ConfigDocument.CloseToTray;
        // The toggle starts on only if the shortcut file already exists.
        _startWithWindows = Path.Exists(Path.Combine(StartupDirectory, ShortcutName));
        _startMinimized = _appConfig.ConfigDocument.StartMinimized;
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        _appConfig.ConfigDocument.MinimizeToTray = value;
        // The save is requested after the document has been updated.
        _appConfig.RequestSave();

        _analyticsClient.Send(AnalyticsEvents.SettingsRoute,
            AnalyticsEvents.MinimizeToTrayChanged,
            new SettingChangedDto { Enabled = value });

        _analyticsClient.SendProperty(AnalyticsEvents.SettingsRoute,
            new SettingsPropertiesDto
            {
                MinimizeToTray = value
            }
            );
    }

    partial void OnCloseToTrayChanged(bool value)
    {
        _appConfig.ConfigDocument.CloseToTray = value;
        _appConfig.RequestSave();
        
        _analyticsClient.Send(AnalyticsEvents.SettingsRoute,
            AnalyticsEvents.CloseToTrayChanged,
            new SettingChangedDto(){ Enabled = value});

        _analyticsClient.SendProperty(AnalyticsEvents.SettingsRoute,
            new SettingsPropertiesDto
            {
                CloseToTray = value
            }
        );
    }

    /// <summary>
    /// The generated setter calls this only when the value really changes, so oldValue tells which
    /// way it flipped: true means the user turned the option off.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool oldValue, bool newValue)
    {
        if (oldValue)
        {
            if (!newValue)
                File.Delete(Path.Combine(StartupDirectory, ShortcutName));

            _analyticsClient.Send(AnalyticsEvents.SettingsRoute,
                AnalyticsEvents.StartWithWindowsSettingChanged,
                new SettingChangedDto { Enabled = newValue });

            _analyticsClient.SendProperty(AnalyticsEvents.SettingsRoute,
                new SettingsPropertiesDto
                {
                    StartWithWindows = newValue
                }
            );
        }
        else
        {
            // Turning the option on creates a shortcut to the running executable.
            var processPath = Environment.ProcessPath;

            // Without a process path no shortcut is created and no analytics is sent, while the
            // toggle still shows on.
            if (processPath is null)
                return;

            using var shortcut = new WindowsShortcutFactory.WindowsShortcut();

            shortcut.Path = processPath;
            shortcut.Description = "Startup shortcut for LanvaRen";
            // Saved under the same name the constructor checks, so the next launch reads the
            // toggle as on.
            shortcut.Save(Path.Combine(StartupDirectory, ShortcutName));

            _analyticsClient.Send(AnalyticsEvents.SettingsRoute,
                AnalyticsEvents.StartWithWindowsSettingChanged,
                new SettingChangedDto {Enabled = newValue});

            _analyticsClient.SendProperty(AnalyticsEvents.SettingsRoute,
                new SettingsPropertiesDto
                {
                    StartWithWindows = newValue
                }
            );
        }
    }

    partial void OnStartMinimizedChanged(bool value)
    {
        _appConfig.ConfigDocument.StartMinimized = value;
        _appConfig.RequestSave();
        
        _analyticsClient.Send(AnalyticsEvents.SettingsRoute,
            AnalyticsEvents.StartMinimizedSettingChanged,
            new SettingChangedDto(){ Enabled = value});

        _analyticsClient.SendProperty(AnalyticsEvents.SettingsRoute,
            new SettingsPropertiesDto
            {
                StartMinimized = value
            }
        );
    }
}
