using Avalonia.Media;

namespace Alvonix.Devices.Commands;

/// <summary>
/// A command which changes the color of a Alvonix device.
/// </summary>
public class ColorHidCommand : IHidCommand
{
    private readonly Color _targetColor;

    public ColorHidCommand(Color targetColor)
    {
        _targetColor = targetColor;
    }

    /// <summary>
    /// This uses the same nine-byte layout as the other commands, with command byte 1 and zeros in
    /// the trailing three bytes.
    /// </summary>
    public byte[] Create() => new byte[] { 0x00, 0x01, 0xFF, _targetColor.R, _targetColor.G, _targetColor.B, 0, 0, 0 };
}
