/*
 * Pairs an already opened HID stream with its device and detected type, writes raw command buffers
 * to that stream, and releases the stream on Close.
 */
using HidSharp;

namespace Alvonix.Devices;

public class AlvonixHidDevice
{
    private readonly HidStream _deviceStream;

    private readonly HidDevice _hidDevice;

    public HidDevice HidDevice => _hidDevice;

    public AlvonixHidDeviceType Type { get; }

    public AlvonixHidDevice(HidDevice hidDevice, HidStream deviceStream, AlvonixHidDeviceType deviceType)
    {
        _hidDevice = hidDevice;
        _deviceStream = deviceStream;
        Type = deviceType;
    }

    /// <summary>
    /// The buffer is written exactly as given, with no length or header checks.
    /// </summary>
    public async Task SendBuffer(byte[] command)
    {
        await _deviceStream.WriteAsync(command);
    }


    public void Close()
    {
        _deviceStream.Close();
        _deviceStream.Dispose();
    }
}
