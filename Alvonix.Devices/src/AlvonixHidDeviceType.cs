using Ardalis.SmartEnum;

namespace Alvonix.Devices;

/// <summary>
/// A list of supported Alvonix devices, and their names (as found in their HID descriptions).
/// </summary>
public class AlvonixHidDeviceType : SmartEnum<AlvonixHidDeviceType, string>
{
    public AlvonixHidDeviceType(string name, string value) : base(name, value)
    {
    }

    /// <summary>
    /// Each value must equal the HID friendly name exactly, because CreateAlvonixDevice looks
    /// devices up with TryFromValue.
    /// </summary>
    public static AlvonixHidDeviceType Flag = new AlvonixHidDeviceType("Flag", "ALVONIX FLAG");
    public static AlvonixHidDeviceType Orb = new AlvonixHidDeviceType("Orb", "ALVONIX ORB");
    public static AlvonixHidDeviceType Dongle = new AlvonixHidDeviceType("Dongle", "ALVONIX BT");
}
