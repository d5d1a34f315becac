using Alvonix.Telephony;
using Avalonia.Media;
using LanvaRen.Avalonia.Models;
using LanvaRen.Avalonia.Utils;
using LanvaRen.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace LanvaRen.Tests;

/// <summary>
/// The program's services as AddCommonServices joins them and App starts them: the light and
/// analytics listeners first, then TAPI on two stand-in lines, with a device folder of its own.
/// </summary>
public sealed class ProgramServices : IDisposable
{
    public ProgramServices()
    {
        Stub = new TapiStub("Desk;Softphone");
        Hid = new HidStub();
        var collection = new ServiceCollection();
        collection.AddCommonServices();
        Services = collection.BuildServiceProvider();
        Services.GetRequiredService<DeviceController>();
        Services.GetRequiredService<AnalyticsEventService>();
        Services.GetRequiredService<TapiClient>().Start();
    }

    public TapiStub Stub { get; }
    public HidStub Hid { get; }
    public ServiceProvider Services { get; }

    public void Dispose()
    {
        Services.GetRequiredService<TapiClient>().Stop();
        Stub.Dispose();
        Hid.Dispose();
    }
}

[Collection("Stand-ins")]
public class ProgramTests(ProgramServices program) : IClassFixture<ProgramServices>
{
    private static readonly string ConfigPath = Path.Join(AppContext.BaseDirectory, "config.toml");

    private T Get<T>() where T : notnull => program.Services.GetRequiredService<T>();

    [Fact]
    public void SelectingEachNavItemShowsItsPage()
    {
        var vm = Get<MainWindowViewModel>();
        var expected = new Dictionary<string, Type>
        {
            ["monitored-lines"] = typeof(MonitoredLinesPageViewModel),
            ["devices"] = typeof(DevicesPageViewModel),
            ["status-signals"] = typeof(StatusSignalsPageViewModel),
            ["settings"] = typeof(SettingsPageViewModel)
        };

        Assert.IsType<MonitoredLinesPageViewModel>(vm.CurrentPage);
        foreach (var item in vm.NavItems.Concat(vm.FooterNavItems).Reverse())
        {
            vm.SelectedNavItem = item;
            Assert.IsType(expected[item.Tag], vm.CurrentPage);
        }
    }

    [Fact]
    public void StatusBarFollowsTheCallEvents()
    {
        var vm = Get<MainWindowViewModel>();
        Assert.True(vm.HasLines);
        Assert.Equal(["Desk", "Softphone"], Get<MonitoredLinesPageViewModel>().OpenLines.Select(l => l.Name.TrimEnd('\0')));

        program.Stub.Send("newcall 40", "state 40 OFFERING");
        Wait.Until(() => vm.TapiState == TapiState.Incoming);
        program.Stub.Send("state 40 CONNECTED");
        Wait.Until(() => vm.TapiState == TapiState.InACall);
        program.Stub.Send("state 40 IDLE");
        Wait.Until(() => vm.TapiState == TapiState.Idle);
    }

    [Fact]
    public void EachSettingsToggleReachesTheConfig()
    {
        var vm = Get<SettingsPageViewModel>();

        vm.MinimizeToTray = !vm.MinimizeToTray;
        vm.CloseToTray = !vm.CloseToTray;
        vm.StartMinimized = !vm.StartMinimized;

        Wait.Until(() => ConfigHas($"MinimizeToTray = {Toml(vm.MinimizeToTray)}") &&
                      ConfigHas($"CloseToTray = {Toml(vm.CloseToTray)}") &&
                      ConfigHas($"StartMinimized = {Toml(vm.StartMinimized)}"));
    }

    [Fact]
    public void StartWithWindowsWritesAndDeletesTheShortcut()
    {
        var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "LanvaRen.lnk");
        File.Delete(shortcut);
        var vm = Get<SettingsPageViewModel>();

        vm.StartWithWindows = true;
        var bytes = File.ReadAllBytes(shortcut);
        Assert.Equal(0x4C, bytes[0]);
        Assert.Contains(Environment.ProcessPath!, System.Text.Encoding.UTF8.GetString(bytes));

        vm.StartWithWindows = false;
        Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void StatusSignalEditsAreSavedToTheConfig()
    {
        var signal = Get<StatusSignalsPageViewModel>().Signals.Single(s => s.State == TapiState.Ringing);
        var color = signal.Color == Colors.Purple ? Colors.Teal : Colors.Purple;
        var mode = signal.SignalBehaviourMode == SignalBehaviourMode.Fading ? SignalBehaviourMode.Flashing : SignalBehaviourMode.Fading;

        signal.Color = color;
        signal.SignalBehaviourMode = mode;

        Wait.Until(() => ConfigHas($"State = \"Ringing\"\nColor = \"{color}\"\nSignalBehaviourMode = \"{mode.Value}\""));
    }

    [Fact]
    public void StateChangeSendsThatStatesSolidColourToTheLights()
    {
        var signal = Get<StatusSignalsPageViewModel>().Signals.Single(s => s.State == TapiState.Incoming);
        signal.SignalBehaviourMode = SignalBehaviourMode.Solid;
        signal.Color = Color.Parse("#123456");
        program.Hid.Plug("light");
        Wait.Until(() => Get<DevicesPageViewModel>().HasDevice);

        program.Stub.Send("newcall 41", "state 41 OFFERING");

        Wait.Until(() => program.Hid.Reports("light").Contains("0001FF123456000000"));
        program.Stub.Send("state 41 IDLE");
        Wait.Until(() => Get<MainWindowViewModel>().TapiState == TapiState.Idle);
    }

    private static string Toml(bool value) => value ? "true" : "false";

    private static bool ConfigHas(string text) => File.Exists(ConfigPath) && File.ReadAllText(ConfigPath).Contains(text);
}
