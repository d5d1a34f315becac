using HidSharp;
using Serilog;

namespace Alvonix.Devices;

public static class AlvonixDeviceFactory
{
    /// <summary>
    /// Constructs a AlvonixHidDevice with a supplied HidDevice.
    /// </summary>
    /// <param name="hidDevice">The target HidDevice to use.</param>
    /// <returns>A AlvonixHidDevice that wraps the target HidDevice passed in, and allows it to be used
    /// for common Alvonix commands.</returns>
    public static AlvonixHidDevice? CreateAlvonixDevice(HidDevice hidDevice)
    {
        AlvonixHidDeviceType deviceType;
        try
        {
            var friendlyName = hidDevice.GetFriendlyName();
            // Only devices whose friendly name equals a AlvonixHidDeviceType value are accepted.
            // Others return null, and the caller marks them incompatible.
            if (!AlvonixHidDeviceType.TryFromValue(friendlyName, out deviceType)) return null;
        }
        catch (Exception e)
        {
            // A friendly name that cannot be read is treated the same as an unsupported device.
            Log.Error(e, "Failed to get friendly name at path \"{DevicePath}\"", hidDevice.DevicePath);
            return null;
        }

        // The opened stream is owned by the returned wrapper and is closed through its Close
        // method.
        if (!hidDevice.TryOpen(out var deviceStream))
        {
            Log.Error("Failed to open device at path \"{DevicePath}\"", hidDevice.DevicePath);
            return null;
        }


        Log.Error("Compatible device found at \"{DevicePath}\"", hidDevice.DevicePath);
        return new AlvonixHidDevice(hidDevice, deviceStream, deviceType);
    }
}
