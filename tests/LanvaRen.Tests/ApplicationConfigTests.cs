using Alvonix.Telephony;
using LanvaRen.Settings;

namespace LanvaRen.Tests;

public class ApplicationConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanvaren-config").FullName;
    private string ConfigPath => Path.Join(_dir, "config.toml");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void WithoutFileWritesDefaults()
    {
        var config = new ApplicationConfig(_dir);

        Assert.True(config.ConfigDocument.CloseToTray);
        var text = File.ReadAllText(ConfigPath);
        Assert.Contains("CloseToTray = true", text);
        Assert.Contains("MinimizeToTray = false", text);
        Assert.Contains("Brightness = 0.5", text);
    }

    [Fact]
    public void ChangedSettingsAndSignalsAreReadBackAsWritten()
    {
        var first = new ApplicationConfig(_dir);
        first.ConfigDocument.MinimizeToTray = true;
        first.ConfigDocument.CloseToTray = false;
        first.ConfigDocument.Brightness = 0.25;
        first.ConfigDocument.StateSignals =
        [
            new ConfigStateSignal { State = TapiState.Ringing, Color = "#ff0000ff", SignalBehaviourMode = "flashing" },
            new ConfigStateSignal { State = TapiState.InACall, Color = "#ffff0000", SignalBehaviourMode = "solid" }
        ];
        first.RequestSave();
        Wait.Until(() => File.Exists(ConfigPath) && File.ReadAllText(ConfigPath).Contains("[[StateSignals]]"));
        Assert.Equal(2, File.ReadAllText(ConfigPath).Split("[[StateSignals]]").Length - 1);

        var doc = new ApplicationConfig(_dir).ConfigDocument;

        Assert.True(doc.MinimizeToTray);
        Assert.False(doc.CloseToTray);
        Assert.Equal(0.25, doc.Brightness);
        Assert.Collection(doc.StateSignals,
            s => Assert.Equal((TapiState.Ringing, "#ff0000ff", "flashing"), (s.State, s.Color, s.SignalBehaviourMode)),
            s => Assert.Equal((TapiState.InACall, "#ffff0000", "solid"), (s.State, s.Color, s.SignalBehaviourMode)));
    }

    [Fact]
    public void MalformedFileFallsBackToDefaultsAndIsRewritten()
    {
        File.WriteAllText(ConfigPath, "CloseToTray = = nonsense [[");

        var config = new ApplicationConfig(_dir);

        Assert.True(config.ConfigDocument.CloseToTray);
        Assert.Contains("CloseToTray = true", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void BurstOfRequestsEndsInOneWriteAfterTheThrottle()
    {
        var config = new ApplicationConfig(_dir);
        File.Delete(ConfigPath);
        config.ConfigDocument.StartMinimized = true;

        for (var i = 0; i < 4; i++)
        {
            config.RequestSave();
            Thread.Sleep(200);
        }
        Assert.False(File.Exists(ConfigPath));

        Wait.Until(() => File.Exists(ConfigPath) && File.ReadAllText(ConfigPath).Contains("StartMinimized = true"));
        File.Delete(ConfigPath);
        Thread.Sleep(1500);
        Assert.False(File.Exists(ConfigPath));
    }
}
