using Avalonia.Media;

namespace Alvonix.Devices.Commands;

/// <summary>
/// A command which makes a Alvonix device blink with a target color.
/// </summary>
public class BlinkHidCommand : IHidCommand
{
    private readonly Color _targetColor;

    private readonly byte _blinkSpeed;

    private readonly byte _repeatCount;

    public BlinkHidCommand(Color targetColor, byte blinkSpeed, byte repeatCount)
    {
        _targetColor = targetColor;
        _blinkSpeed = blinkSpeed;
        _repeatCount = repeatCount;
    }

    /// <summary>
    /// The layout is report ID 0, command 3, 0xFF, red, green, blue, blink speed, 0, repeat count.
    /// IdentifyDevice passes speed 4 and 3 repeats.
    /// </summary>
    public byte[] Create() => new byte[] { 0x00, 0x03, 0xFF, _targetColor.R, _targetColor.G, _targetColor.B, _blinkSpeed, 0, _repeatCount };
}
