using System;
using Alvonix.Analytics;
using Alvonix.Devices;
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
