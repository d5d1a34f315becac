using System.Runtime.InteropServices;
using Alvonix.Devices;

namespace LanvaRen.Tests;

[Collection("Stand-ins")]
public class DeviceManagerTests : IDisposable
{
    private const string Off = "0001FF000000000000";
    private const string WhiteBlink = "0003FFFFFFFF040003";
    private const string Red = "0001FFFF0000000000";
    private static readonly byte[] RedCommand = Convert.FromHexString(Red);

    private readonly HidStub _hid = new();

    public void Dispose() => _hid.Dispose();

    [Fact]
    public void CompatibleDeviceIsConnectedAndRaisesBothEvents()
    {
        var manager = new DeviceManager();
        var connections = new List<DeviceConnectionChangedEventArgs>();
        var changes = 0;
        manager.DeviceConnectionChanged += (_, e) => connections.Add(e);
        manager.ConnectedDevicesChanged += (_, _) => changes++;

        _hid.Plug("orb", "ALVONIX ORB");

        Wait.Until(() => changes == 1);
        var device = Assert.Single(manager.ConnectedDevices);
        Assert.Equal(AlvonixHidDeviceType.Orb, device.Type);
        Assert.True(Assert.Single(connections).Connected);
    }

    [Fact]
    public void UnknownNameIsSkippedUntilReplugged()
    {
        _hid.Plug("odd", "ALVONIX LAMP");
        var manager = new DeviceManager();
        Assert.Empty(manager.ConnectedDevices);

        _hid.Plug("odd", "ALVONIX FLAG");
        _hid.Plug("flag");
        Wait.Until(() => manager.ConnectedDevices.Count == 1);
        Assert.EndsWith("flag.device", manager.ConnectedDevices[0].HidDevice.DevicePath);

        _hid.Unplug("odd");
        _hid.Plug("odd", "ALVONIX FLAG");
        Wait.Until(() => manager.ConnectedDevices.Count == 2);
    }

    [Fact]
    public async Task UnpluggingClosesAndRemovesTheDevice()
    {
        _hid.Plug("flag");
        var manager = new DeviceManager();
        var device = Assert.Single(manager.ConnectedDevices);
        var connected = true;
        manager.DeviceConnectionChanged += (_, e) => connected = e.Connected;

        _hid.Unplug("flag");

        Wait.Until(() => manager.ConnectedDevices.Count == 0);
        Assert.False(connected);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => device.SendBuffer(RedCommand));
    }

    [Fact]
    public void DisconnectedDeviceStaysOutUntilReplugged()
    {
        _hid.Plug("flag");
        var manager = new DeviceManager();

        manager.DisconnectDevice(manager.ConnectedDevices[0]);

        Assert.Empty(manager.ConnectedDevices);
        Wait.Until(() => _hid.Reports("flag").SequenceEqual([Off]));
        _hid.Plug("orb", "ALVONIX ORB");
        Wait.Until(() => manager.ConnectedDevices.Count == 1);
        Assert.Equal(AlvonixHidDeviceType.Orb, manager.ConnectedDevices[0].Type);

        _hid.Unplug("flag");
        _hid.Plug("flag");
        Wait.Until(() => manager.ConnectedDevices.Count == 2);
    }

    [Fact]
    public void DisconnectClosesTheDeviceEvenWhenTheOffWriteFails()
    {
        _hid.Plug("flag");
        var manager = new DeviceManager();
        var device = manager.ConnectedDevices[0];
        Directory.CreateDirectory(_hid.OutPath("flag"));

        manager.DisconnectDevice(device);

        Wait.Until(() => Record.ExceptionAsync(() => device.SendBuffer(RedCommand)).Result is ObjectDisposedException);
    }

    [Fact]
    public async Task IdentifySwitchesAllOffBlinksTheChosenOneAndDropsOtherSends()
    {
        _hid.Plug("flag");
        _hid.Plug("orb", "ALVONIX ORB");
        var manager = new DeviceManager();
        await manager.SendToAll(RedCommand);
        Wait.Until(() => _hid.Reports("flag").Length == 1 && _hid.Reports("orb").Length == 1);
        var orb = manager.ConnectedDevices.Single(d => d.Type == AlvonixHidDeviceType.Orb);

        var identify = manager.IdentifyDevice(orb);
        await Task.Delay(300);
        await manager.SendToAll(RedCommand);
        await identify;

        Assert.Equal([Red, Off], _hid.Reports("flag"));
        Assert.Equal([Red, Off, WhiteBlink], _hid.Reports("orb"));
        await manager.SendToAll(RedCommand);
        Wait.Until(() => _hid.Reports("flag").Length == 3);
    }

    [Fact]
    public async Task IdentifyGoesOnWhenADeviceIsPluggedDuringItsWrites()
    {
        _hid.Plug("flag");
        _hid.Plug("orb", "ALVONIX ORB");
        var manager = new DeviceManager();
        var orb = manager.ConnectedDevices.Single(d => d.Type == AlvonixHidDeviceType.Orb);
        // A FIFO holds the flag's write until it is read, so the dongle is plugged mid-loop.
        Assert.Equal(0, MakeFifo(_hid.OutPath("flag"), 0x1B6));

        var identify = manager.IdentifyDevice(orb);
        _hid.Plug("dongle", "ALVONIX BT");
        Wait.Until(() => manager.ConnectedDevices.Count == 3);
        var flagReports = Task.Run(() => File.ReadAllLines(_hid.OutPath("flag")));

        Assert.Equal([Off], await flagReports.WaitAsync(TimeSpan.FromSeconds(6)));
        await identify;
        Assert.Equal([Off, WhiteBlink], _hid.Reports("orb"));
    }

    [DllImport("libc", EntryPoint = "mkfifo")]
    private static extern int MakeFifo(string path, int mode);
}
