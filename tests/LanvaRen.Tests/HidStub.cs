using HidSharp;

namespace LanvaRen.Tests;

/// <summary>
/// A fresh device folder for the HID stand-in, named in HID_STUB_DIR for the device lists asked for
/// after it; plugging writes a .device file, and each device's reports are read from its .out file.
/// </summary>
public sealed class HidStub : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanvaren-hid").FullName;

    public HidStub() => Environment.SetEnvironmentVariable("HID_STUB_DIR", _dir);

    /// <summary>Writes the device file whole, so no scan reads it half written.</summary>
    public void Plug(string name, string friendlyName = "ALVONIX FLAG")
    {
        var staged = Path.Join(_dir, name + ".tmp");
        File.WriteAllText(staged, $"04d8 f372 {friendlyName}\n");
        File.Move(staged, Path.Join(_dir, name + ".device"), true);
    }

    /// <summary>
    /// Returns once the device list has raised its change; the handlers added before this one, such
    /// as a DeviceManager's, have run by then.
    /// </summary>
    public void Unplug(string name)
    {
        using var seen = new ManualResetEventSlim();
        EventHandler handler = (_, _) => seen.Set();
        DeviceList.Local.Changed += handler;
        File.Delete(Path.Join(_dir, name + ".device"));
        seen.Wait(TimeSpan.FromSeconds(6));
        DeviceList.Local.Changed -= handler;
    }

    /// <summary>The file the device's reports are appended to.</summary>
    public string OutPath(string name) => Path.Join(_dir, name + ".out");

    /// <summary>The reports written to the device, one hex string each.</summary>
    public string[] Reports(string name)
    {
        var path = OutPath(name);
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HID_STUB_DIR", null);
        Directory.Delete(_dir, true);
    }
}
