using System;
using Avalonia.Media;

namespace Alvonix.Devices.Commands;

/// <summary>
/// A command which causes the Alvonix device to fade to a target color.
/// </summary>
public class FadeHidCommand : IHidCommand
{
    private readonly Color _targetColor;

    private readonly byte _fadeChange;

    public FadeHidCommand(Color targetColor, byte fadeChange)
    {
        _targetColor = targetColor;
        _fadeChange = fadeChange;
    }

    /// <summary>
    /// Command byte 2. Byte 6 carries the fade value computed by FromTimeSpan.
    /// </summary>
    public byte[] Create() => new byte[] { 0x00, 0x02, 0xFF, _targetColor.R, _targetColor.G, _targetColor.B, _fadeChange, 0, 0 };
    
    /// <summary>
    /// A convenience method to help create a <see cref="FadeHidCommand"/> when given a target color
    /// and a timespan to fade to that color.
    /// </summary>
    /// <param name="targetColor">The color to fade the Alvonix device towards.</param>
    /// <param name="currentColor">The current color of the Alvonix device.</param>
    /// <param name="timeSpan">The amount of time the fade operation should last.</param>
    /// <returns>A <see cref="FadeHidCommand"/> which fades to the target color over the given timespan.</returns>
    public static FadeHidCommand FromTimeSpan(Color targetColor, Color currentColor, TimeSpan timeSpan)
    {
        var redDifference = Math.Abs(currentColor.R - targetColor.R);
        var greenDifference = Math.Abs(currentColor.G - targetColor.G);
        var blueDifference = Math.Abs(currentColor.B - targetColor.B);

        // The largest single-channel difference decides the fade value.
        var maxChange = Math.Max(redDifference, Math.Max(greenDifference, blueDifference));
        // Equal colours would divide by zero below, so a value of 1 is sent instead.
        if (maxChange == 0) return new FadeHidCommand(targetColor, 1);
        
        // Example: black to (255,0,0) over 1 s gives 1000 / (255 / 8) = 31.37, which rounds to 31.
        // Over 10 s the result is 313.7, which is clamped to 255. A zero or negative span gives 0.
        var fadeChange = (byte)Math.Clamp(Math.Round(timeSpan.TotalMilliseconds / (maxChange / 8d)), 0, 255);
        return new FadeHidCommand(targetColor, fadeChange);
    }
}
