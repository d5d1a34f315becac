/*
 * Reports device and phone-line activity to analytics. The constructor resolves four services from
 * the provider and subscribes to device connection changes and line changes. It then sends two
 * properties on the root route: one with the settings plus whether the startup shortcut exists,
 * and one with the device types connected at that moment. Each event handler reads the device
 * count or the open lines from the shared services when the event fires, not from values stored at
 * construction.
 */
using System;
using System.IO;
using System.Linq;
using LanvaRen.Avalonia.Utils;
using Alvonix.Analytics;
using LanvaRen.Settings;
using Alvonix.Devices;
using Alvonix.Telephony;
using Microsoft.Extensions.DependencyInjection;

namespace LanvaRen.Avalonia.Utils;

/// <summary>Subscribes to device and telephony events and sends analytics payloads to the analytics service.</summary>
public class AnalyticsEventService
{
    /// <summary>Initializes event subscriptions and sends initial analytics properties.</summary>
    public AnalyticsEventService(IServiceProvider serviceProvider)
    {
        _analyticsClient = serviceProvider.GetRequiredService<AnalyticsClient>();
        _applicationConfig = serviceProvider.GetRequiredService<ApplicationConfig>();
        _deviceManager = serviceProvider.GetRequiredService<DeviceManager>();
        _tapiClient = serviceProvider.GetRequiredService<TapiClient>();
        
        // Handlers are attached before the initial properties are sent and are never detached, so
        // the device manager and the TAPI client keep this instance reachable for as long as they
        // live.
        _deviceManager.DeviceConnectionChanged += DeviceManagerOnDeviceConnectionChanged;
        _tapiClient.LinesChanged += TapiClientOnLinesChanged;
        
        _analyticsClient.SendProperty(AnalyticsEvents.RootRoute, SettingsPropertiesDto.FromConfig(_applicationConfig.ConfigDocument, IsStartWithWindowsEnabled()));
        _analyticsClient.SendProperty(AnalyticsEvents.RootRoute, DeviceUsagePropertiesDto.FromDevices(_deviceManager.ConnectedDevices));
    }
    
    private void DeviceManagerOnDeviceConnectionChanged(object? sender, DeviceConnectionChangedEventArgs e)
    {
        // The event's Connected flag picks DeviceConnected when true and DeviceDisconnected
        // otherwise.
        var analyticsEvent = e.Connected ? AnalyticsEvents.DeviceConnected : AnalyticsEvents.DeviceDisconnected;
        
        // ConnectedDeviceCount is read from the device manager when the handler runs, not taken
        // from the event arguments.
        _analyticsClient.Send(AnalyticsEvents.DevicesRoute, analyticsEvent, new DeviceConnectionDto
        {
            Device = AnalyticsEvents.DeviceData(e.Device),
            ConnectedDeviceCount = _deviceManager.ConnectedDevices.Count
        });

        // Only a connection sends a usage property, marking the new device's type; a disconnect
        // sends none, so this code never clears a has-flag, has-orb or has-bt value.
        if (e.Connected)
        {
            _analyticsClient.SendProperty(AnalyticsEvents.DevicesRoute, DeviceUsagePropertiesDto.FromDevice(e.Device));
        }
    }
    
    private void TapiClientOnLinesChanged(object? sender, EventArgs e)
    {
        // OpenLineCount and Lines both come from OpenLines at the time of the event, and each line
        // is mapped through AnalyticsEvents.LineData.
        _analyticsClient.Send(AnalyticsEvents.MonitoredLinesRoute, AnalyticsEvents.TapiLinesChanged, new TapiLinesChangedDto
        {
            OpenLineCount = _tapiClient.OpenLines.Count,
            Lines = _tapiClient.OpenLines.Select(AnalyticsEvents.LineData).ToList()
        });
    }
    
    private static bool IsStartWithWindowsEnabled()
    {
        // Start-with-Windows is inferred from a LanvaRen.lnk shortcut in the user's Startup
        // folder, not from the config. Path.Exists is also true if a directory has that name.
        return Path.Exists(Path.Combine(StartupDirectory, ShortcutName));
    }
    
    private const string ShortcutName = "LanvaRen.lnk";
    private static readonly string StartupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
    private readonly AnalyticsClient _analyticsClient;
    private readonly ApplicationConfig _applicationConfig;
    private readonly DeviceManager _deviceManager;
    private readonly TapiClient _tapiClient;
}
