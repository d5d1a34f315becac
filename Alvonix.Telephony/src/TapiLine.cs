/*
 * Wraps one TAPI line device, whose setup runs in a fixed order: NegotiateTapiVersion, then
 * AcquireDeviceCapabilities, then Open. Each later step checks the results of the earlier ones,
 * and like every step it logs a warning and returns false on failure.
 */
using static Alvonix.Telephony.TAPI;
using Serilog;

namespace Alvonix.Telephony;

public class TapiLine(IntPtr appHandle, uint deviceId)
{
    #region Methods

    public bool NegotiateTapiVersion()
    {
        var result = NegotiateVersion(appHandle, deviceId, out var version);

        if (result != LINEERR.LE_OK)
        {
            Log.Warning("Device {Id} failed to negotiate with device, {@Err} (0x{ErrCode:X8})", deviceId, result,
                (uint)result);

            return false;
        }

        NegotiatedVersion = version;

        return true;
    }

    public bool AcquireDeviceCapabilities()
    {
        if (!NegotiatedVersion.HasValue)
        {
            Log.Warning("Failed to acquire device {Id} capabilities, must negotiate version first", deviceId);
            return false;
        }

        var result = GetDeviceCapabilities(appHandle, deviceId, (uint)NegotiatedVersion, out var capabilities,
            out var raw);

        if (result != LINEERR.LE_OK)
        {
            Log.Warning("Failed to acquire device {Id} capabilities, {@Err} (0x{ErrCode:X8})", deviceId, result,
                (uint)result);

            return false;
        }

        DeviceCapabilities = capabilities;
        RawDeviceCapabilities = raw;

        // lineNameOffset and lineNameSize index into raw because both are measured from the start
        // of the structure. The size is a byte count, which is why it goes to GetString unchanged.
        Name = System.Text.Encoding.Unicode.GetString(raw, (int)capabilities.lineNameOffset,
            (int)capabilities.lineNameSize);

        return true;
    }

    public bool Open()
    {
        if (!NegotiatedVersion.HasValue)
        {
            Log.Warning("Failed to open device {Id}, must negotiate version first", deviceId);
            return false;
        }

        if (!DeviceCapabilities.HasValue)
        {
            Log.Warning("Failed to open device {Id}, must acquire capabilities first", deviceId);
            return false;
        }

        // The line is opened for every media mode the device reports.
        var result = OpenLine(appHandle, deviceId, out var handle, (uint)NegotiatedVersion,
            DeviceCapabilities.Value.mediaModes);

        if (result != LINEERR.LE_OK)
        {
            Log.Warning("Failed to open device {Name} ({Id}), {@Err} (0x{ErrCode:X8})",
                Name, deviceId, result, (uint)result);

            return false;
        }

        Handle = handle;

        return true;
    }

    #endregion

    #region Fields

    public uint DeviceId { get; } = deviceId;
    /// <summary>
    /// Stays null until negotiation succeeds; AcquireDeviceCapabilities and Open check it before
    /// using it.
    /// </summary>
    public VERSION? NegotiatedVersion { get; private set; }
    public LINEDEVCAPS? DeviceCapabilities { get; private set; }
    public byte[] RawDeviceCapabilities { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public IntPtr Handle { get; private set; }

    #endregion
}
