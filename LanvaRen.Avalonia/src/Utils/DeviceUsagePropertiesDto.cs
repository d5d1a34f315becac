using System.Collections.Generic;
using Alvonix.Devices;
using Newtonsoft.Json;

namespace LanvaRen.Avalonia.Utils
{
    /// <summary>Tracks whether specific device types (flag, orb, dongle) are in use.</summary>
    internal class DeviceUsagePropertiesDto
    {
        /// <summary>Whether a Flag device is connected.</summary>
        [JsonProperty("has-flag", Required = Required.DisallowNull)]
        public bool? HasFlag { get; set; }

        /// <summary>Whether an Orb device is connected.</summary>
        [JsonProperty("has-orb", Required = Required.DisallowNull)]
        public bool? HasOrb { get; set; }

        /// <summary>Whether a Dongle device is connected.</summary>
        [JsonProperty("has-bt", Required = Required.DisallowNull)]
        public bool? HasBt { get; set; }

        /// <summary>Creates a populated DTO from a collection of connected devices.</summary>
        public static DeviceUsagePropertiesDto FromDevices(IEnumerable<AlvonixHidDevice> devices)
        {
            // Each flag starts null and is only ever set to true, so a device type with nothing
            // attached is sent as null, never false.
            var deviceProps = new DeviceUsagePropertiesDto();

            // An empty collection leaves all three flags null. Several devices of the same type
            // simply set the same flag again.
            foreach (var device in devices)
            {
                deviceProps.SetDeviceType(device.Type);
            }

            return deviceProps;
        }

        /// <summary>Creates a populated DTO from a single device.</summary>
        public static DeviceUsagePropertiesDto FromDevice(AlvonixHidDevice device)
        {
            var deviceProps = new DeviceUsagePropertiesDto();
            
            // Only the one matching flag is set. The other two stay null, so this payload reports
            // just the newly seen type.
            deviceProps.SetDeviceType(device.Type);
            
            return deviceProps;
        }

        /// <summary>
        /// Dongle maps to "has-bt". Any other device type sets no flag.
        /// </summary>
        private void SetDeviceType(AlvonixHidDeviceType deviceType)
        {
            if (deviceType == AlvonixHidDeviceType.Flag)
            {
                HasFlag = true;
            }
            
            if (deviceType == AlvonixHidDeviceType.Orb)
            {
                HasOrb = true;
            }
            
            if (deviceType == AlvonixHidDeviceType.Dongle)
            {
                HasBt = true;
            }
        }
    }
}
