using System;
using Alvonix.Analytics;
using Alvonix.Devices;
using Alvonix.Telephony;
using LanvaRen.Avalonia.Utils;
using Newtonsoft.Json;

namespace LanvaRen.Avalonia.Utils;

internal class SettingChangedDto
{
    [JsonProperty("enabled", Required = Required.Always)]
    public bool Enabled { get; set; } = false;
}

internal class DeviceDto
{
    /// <summary>
    /// Required.Always makes Newtonsoft.Json throw when serializing a null value, so device types
    /// need a Name and a Value.
    /// </summary>
    [JsonProperty("device-type", Required = Required.Always)]
    public string DeviceType { get; set; }

    [JsonProperty("device-type-key", Required = Required.Always)]
    public string DeviceTypeKey { get; set; }

    /// <summary>
    /// Only the device type is reported, not anything that identifies the individual device.
    /// </summary>
    public static DeviceDto FromDevice(AlvonixHidDevice device)
    {
        return new DeviceDto
        {
            DeviceType = device.Type.Name,
            DeviceTypeKey = device.Type.Value
        };
    }
}

internal class DeviceConnectionDto
{
    [JsonProperty("device", Required = Required.Always)]
    public DeviceDto Device {get; set;}

    [JsonProperty("connected-device-count", Required = Required.Always)]
    public int ConnectedDeviceCount { get; set; }
}

/// <summary>Extension methods on AnalyticsClient for sending typed analytics events and properties with automatic screen size injection.</summary>
internal static class AnalyticsEvents
{
    // Push Events
    /// <summary>Fired when the application launches.</summary>
    public const string ApplicationStarted = "application-started";
    
    /// <summary>Fired when the start-with-Windows setting is toggled.</summary>
    public const string StartWithWindowsSettingChanged = "start-with-windows-setting-changed";
    
    /// <summary>Fired when the start-minimized setting is toggled.</summary>
    public const string StartMinimizedSettingChanged = "start-minimized-setting-changed";
    
    /// <summary>Fired when the minimize-to-tray setting is toggled.</summary>
    public const string MinimizeToTrayChanged = "minimize-to-tray-changed";
    
    /// <summary>Fired when the close-to-tray setting is toggled.</summary>
    public const string CloseToTrayChanged = "close-to-tray-changed";
    
    /// <summary>Fired when a status signal color is changed.</summary>
    public const string StatusSignalsColorChanged = "status-signals-color-changed";
    
    /// <summary>Fired when a status signal behaviour is changed.</summary>
    public const string StatusSignalsBehaviourChanged = "status-signals-behaviour-changed";
    
    /// <summary>Fired when a device connects.</summary>
    public const string DeviceConnected = "device-connected";
    
    /// <summary>Fired when a device disconnects.</summary>
    public const string DeviceDisconnected = "device-disconnected";
    
    /// <summary>Fired when the user clicks the device identify button.</summary>
    public const string DeviceIdentifyClicked = "device-identify-clicked";
    
    /// <summary>Fired when the user clicks the device remove button.</summary>
    public const string DeviceRemoveClicked = "device-remove-clicked";
    
    /// <summary>Fired when the set of monitored TAPI lines changes.</summary>
    public const string TapiLinesChanged = "tapi-lines-changed";
    
    /// <summary>Fired when a TAPI color is applied to connected devices.</summary>
    public const string TapiColorChanged = "tapi-color-changed";
    
    // Routes
    /// <summary>Root route path.</summary>
    public const string RootRoute = "/";
    
    /// <summary>Settings route path.</summary>
    public const string SettingsRoute = "/settings";
    
    /// <summary>Status signals route path.</summary>
    public const string StatusSignalsRoute = "/status-signals";
    
    /// <summary>Devices route path.</summary>
    public const string DevicesRoute = "/devices";
    
    /// <summary>Monitored lines route path.</summary>
    public const string MonitoredLinesRoute = "/monitored-lines";

    /// <summary>Fires an analytics event with screen size and optional data payload.</summary>
    public static void Send(this AnalyticsClient analyticsClient, string path, string eventName, object data = null)
    {
        // Screen size is read again on every send. The returned task is handed to Forget and
        // not awaited, so this returns before the event is delivered.
        analyticsClient.SendEvent(path, eventName, AnalyticsExtensions.GetScreenSize(), data).Forget();
    }

    /// <summary>Sets an analytics persisted property with screen size and optional data payload.</summary>
    public static void SendProperty(this AnalyticsClient analyticsClient, string path, object data = null)
    {
        // This calls the client's own three-argument SendProperty, not this extension.
        // Instance methods win over extensions, and three arguments cannot bind to this one,
        // so the call does not recurse.
        analyticsClient.SendProperty(path, AnalyticsExtensions.GetScreenSize(), data).Forget();
    }

    /// <summary>Converts a AlvonixHidDevice to a DeviceDto for analytics serialization.</summary>
    public static DeviceDto DeviceData(AlvonixHidDevice device)
    {
        // Kept as a method so it can be used directly as a delegate, alongside LineData.
        return DeviceDto.FromDevice(device);
    }

    /// <summary>Converts a TapiLine to a TapiLineDto for analytics serialization.</summary>
    public static TapiLineDto LineData(TapiLine line)
    {
        // Passed as a method group to Select when building TapiLinesChangedDto.Lines.
        return TapiLineDto.FromLine(line);
    }
}
