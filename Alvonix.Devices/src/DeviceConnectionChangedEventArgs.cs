/*
 * Carries a wrapped device and whether it just connected or disconnected, for DeviceManager
 * connection events.
 */
namespace Alvonix.Devices;

public class DeviceConnectionChangedEventArgs : EventArgs
{
    public DeviceConnectionChangedEventArgs(AlvonixHidDevice device, bool connected)
    {
        Device = device;
        Connected = connected;
    }

    public AlvonixHidDevice Device { get; }

    public bool Connected { get; }
}
