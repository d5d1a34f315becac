// Stand-in for HidSharp (no HID device can be had here): the plugged devices are the *.device files
// in the folder named by HID_STUB_DIR, each holding "vendor product friendly-name" with the ids in
// hex (e.g. "04d8 f372 ALVONIX FLAG"). Adding or removing such a file raises Changed; every report
// written to a device is appended as one hex line to the file of the same name ending ".out".
using System.Collections.Concurrent;
using System.Globalization;

namespace HidSharp;

/// <summary>
/// The devices plugged into this machine.
/// </summary>
public class DeviceList
{
    private static readonly ConcurrentDictionary<string, DeviceList> Lists = new();

    private readonly string? _directory;
    private readonly FileSystemWatcher? _watcher;

    private DeviceList(string? directory)
    {
        _directory = directory;
        if (!Directory.Exists(directory))
            return;

        _watcher = new FileSystemWatcher(directory, "*.device");
        // A file's content may land just after its creation, so a write counts as a change too.
        _watcher.Created += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _watcher.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _watcher.Deleted += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _watcher.Renamed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// The list for the folder HID_STUB_DIR names when it is asked for; with none set, no devices.
    /// </summary>
    public static DeviceList Local =>
        Lists.GetOrAdd(Environment.GetEnvironmentVariable("HID_STUB_DIR") ?? "", d => new DeviceList(d));

    /// <summary>Raised when a device is plugged or unplugged.</summary>
    public event EventHandler? Changed;

    /// <summary>The plugged devices with the given vendor and product ids.</summary>
    public IEnumerable<HidDevice> GetHidDevices(int? vendorId = null, int? productId = null)
    {
        if (!Directory.Exists(_directory))
            return [];

        var devices = new List<HidDevice>();
        foreach (var path in Directory.GetFiles(_directory, "*.device"))
        {
            string[] fields;
            try
            {
                fields = File.ReadAllText(path).Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException)
            {
                continue;
            }

            if (fields.Length < 3 ||
                !int.TryParse(fields[0], NumberStyles.HexNumber, null, out var vendor) ||
                !int.TryParse(fields[1], NumberStyles.HexNumber, null, out var product) ||
                (vendorId is not null && vendor != vendorId) ||
                (productId is not null && product != productId))
                continue;

            devices.Add(new HidDevice(path, fields[2]));
        }

        return devices;
    }
}
