// Stand-in for HidSharp: one plugged device, backed by its .device file (see DeviceList.cs).
namespace HidSharp;

/// <summary>
/// A plugged HID device.
/// </summary>
public class HidDevice
{
    private readonly string _friendlyName;

    internal HidDevice(string devicePath, string friendlyName)
    {
        DevicePath = devicePath;
        _friendlyName = friendlyName;
    }

    /// <summary>The path that identifies the device while it stays plugged.</summary>
    public string DevicePath { get; }

    /// <summary>The product name the device reports.</summary>
    public string GetFriendlyName() => _friendlyName;

    /// <summary>Opens the device for writing reports; fails once it is unplugged.</summary>
    public bool TryOpen(out HidStream stream)
    {
        stream = null!;
        if (!File.Exists(DevicePath))
            return false;

        stream = new HidStream(Path.ChangeExtension(DevicePath, ".out"));
        return true;
    }
}
