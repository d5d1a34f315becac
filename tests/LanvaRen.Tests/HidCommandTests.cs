using Alvonix.Devices.Commands;
using Avalonia.Media;

namespace LanvaRen.Tests;

public class HidCommandTests
{
    private static readonly Color Teal = Color.FromRgb(0x10, 0x20, 0x30);

    [Fact]
    public void CommandsUseTheirNineByteLayouts()
    {
        Assert.Equal(new byte[] { 0, 1, 0xFF, 0x10, 0x20, 0x30, 0, 0, 0 }, new ColorHidCommand(Teal).Create());
        Assert.Equal(new byte[] { 0, 3, 0xFF, 0x10, 0x20, 0x30, 4, 0, 3 }, new BlinkHidCommand(Teal, 4, 3).Create());
        Assert.Equal(new byte[] { 0, 2, 0xFF, 0x10, 0x20, 0x30, 7, 0, 0 }, new FadeHidCommand(Teal, 7).Create());
    }

    [Fact]
    public void FadeFromTimeSpanScalesByTheLargestChannelChange()
    {
        Assert.Equal(1, FadeHidCommand.FromTimeSpan(Teal, Teal, TimeSpan.FromSeconds(1)).Create()[6]);
        Assert.Equal(31, FadeHidCommand.FromTimeSpan(Colors.Red, Colors.Black, TimeSpan.FromSeconds(1)).Create()[6]);
        Assert.Equal(255, FadeHidCommand.FromTimeSpan(Colors.Red, Colors.Black, TimeSpan.FromSeconds(10)).Create()[6]);
    }
}
