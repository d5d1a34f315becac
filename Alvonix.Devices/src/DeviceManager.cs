using System.Linq;
using HidSharp;
using Alvonix.Devices.Commands;
using Avalonia.Media;
using Serilog;

namespace Alvonix.Devices;

public class DeviceManager
{
    public event EventHandler? ConnectedDevicesChanged;

    public event EventHandler<DeviceConnectionChangedEventArgs>? DeviceConnectionChanged;

    private const int VendorId = 0x04d8;

    private const int ProductId = 0xf372;

    private readonly DeviceList _devices = DeviceList.Local;

    public List<AlvonixHidDevice> ConnectedDevices { get; } = new();

    /// <summary>
    /// Holds a device only while the factory is probing it, so its path already counts as tracked
    /// during that window.
    /// </summary>
    private readonly List<HidDevice> _pendingDevices = new();

    /// <summary>
    /// Paths released by DisconnectDevice. They stay here until the device is unplugged, so it is
    /// not wrapped again.
    /// </summary>
    private readonly List<string> _ignoredDevices = new();

    /// <summary>
    /// Paths the factory rejected. They are skipped until unplugged, so a replugged device is
    /// probed again.
    /// </summary>
    private readonly List<string> _incompatibleDevices = new();

    /// <summary>
    /// Read and written only while holding _pauseSemaphore.
    /// </summary>
    private bool _sendingPaused;

    private readonly SemaphoreSlim _pauseSemaphore = new(1);

    public DeviceManager()
    {
        // Subscribing before the first scan means a change during that scan still triggers another
        // check.
        _devices.Changed += OnDeviceListChanged;

        CheckDevices();
    }

    private void OnDeviceListChanged(object? sender, object d)
    {
        Log.Information("Device changed");
        CheckDevices();
    }

    /// <summary>
    /// Verifies currently connected devices, removes devices that no longer exist, and creates and registers
    /// new device wrappers for each newly connected device.
    /// </summary>
    private void CheckDevices()
    {
        // Every path already tracked in any list, so a path is never wrapped twice. The query is
        // lazy and re-reads the lists each time it is enumerated.
        var currentDevicePaths = _incompatibleDevices.Concat(_ignoredDevices)
            .Concat(_pendingDevices.Select(d => d.DevicePath))
            .Concat(ConnectedDevices.Select(d => d.HidDevice.DevicePath));

        var hidDevices = _devices.GetHidDevices(VendorId, ProductId).ToList();
        var devicesToAdd = hidDevices.Where(hidDevice => !currentDevicePaths.Contains(hidDevice.DevicePath))
            .ToList();

        // ToList takes a snapshot because LostDevice removes entries from the lists this query
        // reads. Lost devices are handled before new ones are added.
        foreach (var path in currentDevicePaths.ToList().Where(path =>
                     hidDevices.All(hidDevice => hidDevice.DevicePath != path)))
        {
            LostDevice(path);
        }

        foreach (var hidDevice in devicesToAdd)
        {
            FoundDevice(hidDevice);
        }
    }

    /// <summary>
    /// Performs cleanup on a device that has been disconnected, including closing the device, removing
    /// it from any tracking lists and invoking relevant events.
    /// </summary>
    /// <param name="devicePath">The device path for the device that is no longer reachable.</param>
    private void LostDevice(string devicePath)
    {
        Log.Debug("Device lost: {DevicePath}", devicePath);

        var device = ConnectedDevices.FirstOrDefault(d => d.HidDevice.DevicePath == devicePath);
        if (device is not null)
        {
            // Raised before closing and removal, so handlers still find the device in
            // ConnectedDevices.
            DeviceConnectionChanged?.Invoke(this, new DeviceConnectionChangedEventArgs(device, false));
            device.Close();

            ConnectedDevices.Remove(device);
            ConnectedDevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        // Clearing the path from every list lets a device that later appears at this path be
        // probed again.
        _pendingDevices.RemoveAll(d => d.DevicePath == devicePath);
        _ignoredDevices.Remove(devicePath);
        _incompatibleDevices.Remove(devicePath);
    }

    /// <summary>
    /// Creates a device wrapper for a newly connected Alvonix device and adds it to a list of
    /// currently connected devices if successful.
    /// </summary>
    /// <param name="hidDevice">The HID device that was connected.</param>
    private void FoundDevice(HidDevice hidDevice)
    {
        Log.Debug("Device found: {DevicePath}", hidDevice.DevicePath);

        _pendingDevices.Add(hidDevice);

        var alvonixDevice = AlvonixDeviceFactory.CreateAlvonixDevice(hidDevice);

        if (alvonixDevice is null)
        {
            _incompatibleDevices.Add(hidDevice.DevicePath);
            _pendingDevices.Remove(hidDevice);

            return;
        }

        // The device is added before it leaves the pending list, so its path is always in at least
        // one tracked list.
        ConnectedDevices.Add(alvonixDevice);
        _pendingDevices.Remove(hidDevice);

        DeviceConnectionChanged?.Invoke(this, new DeviceConnectionChangedEventArgs(alvonixDevice, true));
        ConnectedDevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Queues the target buffer for all connected devices if sending is not currently paused.
    /// </summary>
    /// <param name="buffer">The byte buffer to send to all devices.</param>
    public async Task SendToAll(byte[] buffer)
    {
        await _pauseSemaphore.WaitAsync();
        try
        {
            // While IdentifyDevice runs, buffers are dropped rather than delayed.
            if (_sendingPaused) return;
        }
        finally
        {
            _pauseSemaphore.Release();
        }

        // Each write runs on the thread pool and is not awaited, so this task completes before the
        // writes do. The copy keeps a device plugged meanwhile from breaking the loop.
        ConnectedDevices.ToList().ForEach(d => Task.Run(() => d.SendBuffer(buffer)));
    }

    /// <summary>
    /// Closes the device and ensures it won't be added back.
    /// </summary>
    /// <param name="device">The device to remove.</param>
    public void DisconnectDevice(AlvonixHidDevice device)
    {
        // Turning the light off and closing run in the background. The path is marked ignored at
        // once, so the next scan does not wrap it again.
        Task.Run(async () =>
        {
            try
            {
                await device.SendBuffer(new ColorHidCommand(Colors.Black).Create());
            }
            finally
            {
                device.Close();
            }
        });
        _ignoredDevices.Add(device.HidDevice.DevicePath);
        ConnectedDevices.Remove(device);
        DeviceConnectionChanged?.Invoke(this, new DeviceConnectionChangedEventArgs(device, false));
        ConnectedDevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Tells the device to blink rapidly, and temporarily disables the queuing of standard device buffers.
    /// </summary>
    /// <param name="device">The device to tell to blink.</param>
    public async Task IdentifyDevice(AlvonixHidDevice device)
    {
        // Pausing stops SendToAll from overwriting the off and blink commands below.
        await _pauseSemaphore.WaitAsync();
        _sendingPaused = true;
        _pauseSemaphore.Release();

        try
        {
            var offBuffer = new ColorHidCommand(Colors.Black).Create();
            // Every light is switched off so only the identified device shows light. The copy keeps
            // a device plugged or unplugged during the writes from breaking the loop.
            foreach (var d in ConnectedDevices.ToList())
            {
                await d.SendBuffer(offBuffer);
            }

            // This delay makes anything with async/await work properly. I don't get it either, but assume
            // there's some kind of thread juggling going on. I would prefer to use a proper identify command
            // if one existed.
            await Task.Delay(50);
            var buffer = new BlinkHidCommand(Colors.White, 4, 3).Create();

            await device.SendBuffer(buffer);

            // Sending stays paused for one second after the blink command is written.
            await Task.Delay(1000);
        }
        finally
        {
            // Runs even if a write throws, so sending is always resumed.
            await _pauseSemaphore.WaitAsync();
            _sendingPaused = false;
            _pauseSemaphore.Release();
        }
    }
}
