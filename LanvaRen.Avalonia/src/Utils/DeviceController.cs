/*
 * Drives the connected HID LEDs from the telephony state. It loads one StateSignal per TapiState
 * from config, then reacts to TAPI state changes, device hot-plug and user edits to signals by
 * reapplying the matching light pattern. ProcessState is the one place that stops all four timers
 * and cancels the previous token. It then either sends a solid colour or arms a single timer whose
 * ticks run RepeatedFade or a blink. Each tick re-reads _currentState. User edits are saved to
 * config and pass through a 200 ms throttled subject, so a burst of edits reprocesses only once.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Media;
using Alvonix.Analytics;
using Alvonix.Devices;
using Alvonix.Devices.Commands;
using Alvonix.Telephony;
using LanvaRen.Avalonia.Models;
using LanvaRen.Settings;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace LanvaRen.Avalonia.Utils;

public class DeviceController
{
    private readonly ApplicationConfig _applicationConfig;
    private readonly AnalyticsClient _analyticsClient;
    private readonly TapiClient _tapiClient;
    private readonly DeviceManager _deviceManager;
    private readonly Timer _longSpecialTimer;
    private readonly Timer _shortSpecialTimer;
    private readonly Timer _blipSpecialTimer;
    private readonly Timer _genericEffectTimer;
    /// <summary>
    /// Last state seen. Timer ticks and the throttled handler read this field rather than a
    /// captured value, so they follow the newest state.
    /// </summary>
    private TapiState _currentState;
    /// <summary>
    /// Replaced on every ProcessState, so any RepeatedFade delays still pending from the previous
    /// pattern are cancelled.
    /// </summary>
    private CancellationTokenSource _timerCts = new();
    // The timer callbacks read this copy, so they never ask a disposed source for its token.
    private CancellationToken _timerToken;
    private readonly Lock _processLock = new();
    /// <summary>
    /// Reprocess requests. The constructor throttles this subject so that only the last request in
    /// a 200 ms burst runs.
    /// </summary>
    private readonly Subject<Unit> _processRequestSubject = new();

    /// <summary>
    /// Holds one entry per TapiState in enum order, filled by InitializeConfig and searched by
    /// TapiStateToSignal.
    /// </summary>
    public List<StateSignal> Signals { get; } = [];

    public DeviceController(IServiceProvider serviceProvider)
    {
        _applicationConfig = serviceProvider.GetRequiredService<ApplicationConfig>();
        _analyticsClient = serviceProvider.GetRequiredService<AnalyticsClient>();
        // Signals is filled here, before any handler that reads it is attached.
        InitializeConfig();

        _tapiClient = serviceProvider.GetRequiredService<TapiClient>();

        // Seeded from the client's current state so that the first ProcessState shows the right
        // pattern without waiting for a StateChanged event.
        _currentState = _tapiClient.State;
        _tapiClient.StateChanged += TapiClientOnStateChanged;

        _deviceManager = serviceProvider.GetRequiredService<DeviceManager>();
        _deviceManager.ConnectedDevicesChanged += DeviceManagerOnConnectedDevicesChanged;

        // Timers start disarmed, with infinite due time and period, and ProcessState arms at most
        // one of them. The AutoResetEvent is only the callback state object, and the callbacks
        // ignore it.
        _longSpecialTimer = new Timer(_ => LongSpecialTimerElapsedTick(), new AutoResetEvent(false),
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _shortSpecialTimer = new Timer(_ => ShortSpecialTimerElapsedTick(), new AutoResetEvent(false),
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _blipSpecialTimer = new Timer(_ => BlipSpecialTimerElapsedTick(), new AutoResetEvent(false),
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _genericEffectTimer = new Timer(_ => GenericEffectTimerElapsedTick(), new AutoResetEvent(false),
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // Throttle fires only after 200 ms with no new request, then processes whatever state is
        // current at that moment. For example, three edits 50 ms apart give one ProcessState about
        // 200 ms after the last edit.
        _processRequestSubject.Throttle(TimeSpan.FromMilliseconds(200)).Subscribe(_ => ProcessState(_currentState));

        ProcessState(_currentState);
    }

    /// <summary>
    /// Rebuilds the config list so it holds exactly one entry per TapiState. The first existing
    /// entry for a state is reused, while later duplicates and entries for states outside the enum
    /// are dropped. A missing entry is built from DefaultStateSignals. Each entry becomes a
    /// StateSignal wired to the save handlers, and the normalised list is written back and saved.
    /// </summary>
    private void InitializeConfig()
    {
        var configSignals = new List<ConfigStateSignal>(_applicationConfig.ConfigDocument.StateSignals);
        var newConfigSignals = new List<ConfigStateSignal>();
        foreach (var tapiState in Enum.GetValues<TapiState>())
        {
            var configSignal = configSignals.FirstOrDefault(s => s.State == tapiState);
            if (configSignal is null)
            {
                // Throws KeyNotFoundException if a TapiState has no default, so a new enum member
                // needs an entry in DefaultStateSignals.
                var stateSignal = StateSignal.DefaultStateSignals[tapiState];
                configSignal = new ConfigStateSignal
                {
                    State = stateSignal.State,
                    Color = stateSignal.Color.ToString(),
                    SignalBehaviourMode = stateSignal.SignalBehaviourMode!.Value
                };
            }

            newConfigSignals.Add(configSignal);
            var guiSignal = StateSignal.FromConfig(configSignal);
            guiSignal.ColorChanged += StateSignalOnColorChanged;
            guiSignal.BehaviourModeChanged += StateSignalOnBehaviourModeChanged;
            Signals.Add(guiSignal);
        }

        _applicationConfig.ConfigDocument.StateSignals = newConfigSignals;
        _applicationConfig.RequestSave();
    }

    /// <summary>
    /// Falls back to the default signal when Signals lacks the state; the dictionary indexer throws
    /// if no default exists either.
    /// </summary>
    private StateSignal TapiStateToSignal(TapiState tapiState)
    {
        return Signals.FirstOrDefault(s => s.State == tapiState) ??
               StateSignal.DefaultStateSignals[tapiState];
    }

    private void TapiClientOnStateChanged(object? sender, TapiState tapiState)
    {
        // A repeat notification for the same state is ignored, so a running animation is not
        // restarted.
        if (tapiState == _currentState) return;
        _currentState = tapiState;

        ProcessState(tapiState);
        TrackTapiColorChanged(tapiState);
    }

    private void RequestProcessing()
    {
        Log.Debug("Requesting processing");
        _processRequestSubject.OnNext(Unit.Default);
    }

    private void ProcessState(TapiState tapiState)
    {
        // State changes and throttled reprocessing call this from different threads.
        using var processScope = _processLock.EnterScope();
        var stateSignal = TapiStateToSignal(tapiState);

        // All timers are disarmed first. A callback that is already running can still finish,
        // which is why the token is also cancelled below.
        _longSpecialTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _shortSpecialTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _blipSpecialTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _genericEffectTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // Cancelling wakes any RepeatedFade waiting in its delay so that it returns without
        // sending its closing fade. A fresh source is needed because a cancelled source stays
        // cancelled.
        _timerCts.Cancel();
        _timerCts.Dispose();
        _timerCts = new CancellationTokenSource();
        _timerToken = _timerCts.Token;

        if (stateSignal.SignalBehaviourMode == SignalBehaviourMode.Solid)
        {
            // Solid is a single colour write; Forget discards send failures.
            _deviceManager.SendToAll(new ColorHidCommand(stateSignal.Color).Create()).Forget();
        }
        else if (stateSignal.SignalBehaviourMode == SignalBehaviourMode.Flashing)
        {
            _deviceManager.SendToAll(new ColorHidCommand(stateSignal.Color).Create()).Forget();
            // Flashing sets the colour now, then fires the generic timer at once and every 3 s
            // after that to send a blink.
            _genericEffectTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(3));
        }
        else if (stateSignal.SignalBehaviourMode == SignalBehaviourMode.Fading)
        {
            // Fading sends nothing here; the timer's first tick at zero delay starts the fade.
            _genericEffectTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(3));
        }
        else
        {
            // Special, or any mode not matched above, chooses a pattern by state: Ringing fades to
            // black every 0.8 s, Idle, Incoming and InACall pulse every 2 s, and Missed blips
            // every 4 s. Any other state leaves every timer stopped and the LEDs as they were.
            switch (tapiState)
            {
                case TapiState.Ringing:
                    _shortSpecialTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(0.8));
                    break;
                case TapiState.Idle:
                case TapiState.Incoming:
                case TapiState.InACall:
                    _longSpecialTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2));
                    break;
                case TapiState.Missed:
                    _blipSpecialTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(4));
                    break;
            }
        }
    }

    /// <summary>
    /// On hot-plug only Solid is resent. The other modes send to all devices on each timer tick, so
    /// a new device picks them up on the next tick.
    /// </summary>
    private void DeviceManagerOnConnectedDevicesChanged(object? sender, EventArgs e)
    {
        var stateSignal = TapiStateToSignal(_currentState);

        if (stateSignal.SignalBehaviourMode != SignalBehaviourMode.Solid)
            return;

        Task.Run(() =>
            _deviceManager.SendToAll(new ColorHidCommand(stateSignal.Color).Create()));
    }

    /// <summary>
    /// Saves a colour edit into the matching config entry, adding an entry if there is none, then
    /// asks for a throttled reprocess so the LEDs change if this state is current.
    /// </summary>
    private void StateSignalOnColorChanged(object? sender, Color color)
    {
        if (sender is not StateSignal stateSignal)
            return;

        // save to config
        var configSignal = _applicationConfig.ConfigDocument.StateSignals.FirstOrDefault(signal =>
            signal.State == stateSignal.State);
        if (configSignal is null)
        {
            _applicationConfig.ConfigDocument.StateSignals.Add(new ConfigStateSignal
            {
                State = stateSignal.State,
                Color = stateSignal.Color.ToString(),
                SignalBehaviourMode = stateSignal.SignalBehaviourMode!.Value
            });
        }
        else
        {
            configSignal.Color = color.ToString();
        }

        _applicationConfig.RequestSave();

        // update LEDs if required
        RequestProcessing();
    }

    /// <summary>
    /// Follows the same save-then-reprocess path for a mode edit, and also reports the new mode and
    /// state to analytics, together with a property update built from the signal.
    /// </summary>
    private void StateSignalOnBehaviourModeChanged(object? sender, SignalBehaviourMode signalBehaviourMode)
    {
        if (sender is not StateSignal stateSignal)
            return;

        // save to config
        var configSignal = _applicationConfig.ConfigDocument.StateSignals.FirstOrDefault(signal =>
            signal.State == stateSignal.State);
        if (configSignal is null)
        {
            _applicationConfig.ConfigDocument.StateSignals.Add(new ConfigStateSignal
            {
                State = stateSignal.State,
                Color = stateSignal.Color.ToString(),
                SignalBehaviourMode = stateSignal.SignalBehaviourMode!.Value
            });
        }
        else
        {
            configSignal.SignalBehaviourMode = signalBehaviourMode.Value;
        }

        _applicationConfig.RequestSave();

        _analyticsClient.Send(AnalyticsEvents.StatusSignalsRoute, AnalyticsEvents.StatusSignalsBehaviourChanged, new StatusSignalChangedDto
        {
            BehaviourKey = signalBehaviourMode.Value,
            SignalKey = stateSignal.State.ToString()
        });
        
        _analyticsClient.SendProperty(AnalyticsEvents.StatusSignalsRoute, SettingsPropertiesDto.FromStatusSignalBehaviour(stateSignal));
        
        // update LEDs if required
        RequestProcessing();
    }

    private void TrackTapiColorChanged(TapiState tapiState)
    {
        var signal = TapiStateToSignal(tapiState);

        _analyticsClient.Send(AnalyticsEvents.MonitoredLinesRoute, AnalyticsEvents.TapiColorChanged, new TapiColorChangedDto
        {
            TapiState = tapiState.ToString(),
            Color = AnalyticsColor.ToHex(signal.Color),
            BehaviourKey = signal.SignalBehaviourMode.Value,
        });
    }

    /// <summary>
    /// Pulses between the full colour and the same colour dimmed. One cycle takes about 0.02 + 0.98
    /// + 0.8 ≈ 1.8 s, which fits inside the 2 s period.
    /// </summary>
    private void LongSpecialTimerElapsedTick()
    {
        var stateSignal = TapiStateToSignal(_currentState);
        var colorHsv = stateSignal.Color.ToHsv();
        // Only V is scaled, so hue and saturation are kept; a value of 1.0, for example, becomes
        // 0.4.
        var fadeColor = HsvColor.FromHsv(colorHsv.H, colorHsv.S, colorHsv.V * 0.4).ToRgb();
        RepeatedFade(stateSignal.Color, fadeColor,
            TimeSpan.FromSeconds(0.8), TimeSpan.FromSeconds(0.2), _timerToken);
    }

    /// <summary>
    /// Ringing: fades of 0.1 s between the colour and black with a 0.2 s gap, repeated every 0.8 s.
    /// </summary>
    private void ShortSpecialTimerElapsedTick()
    {
        var stateSignal = TapiStateToSignal(_currentState);
        RepeatedFade(stateSignal.Color, Colors.Black,
            TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.2), _timerToken);
    }

    /// <summary>
    /// Missed: starts from the Idle signal's colour and fades between it and this state's colour,
    /// repeated every 4 s.
    /// </summary>
    private void BlipSpecialTimerElapsedTick()
    {
        var stateSignal = TapiStateToSignal(_currentState);
        var idleSignal = TapiStateToSignal(TapiState.Idle);
        RepeatedFade(idleSignal.Color, stateSignal.Color,
            TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.2), _timerToken);
    }

    /// <summary>
    /// If the current mode is neither Flashing nor Fading, for example when a tick overlaps a
    /// change to Solid, the tick does nothing.
    /// </summary>
    private void GenericEffectTimerElapsedTick()
    {
        var stateSignal = TapiStateToSignal(_currentState);

        if (stateSignal.SignalBehaviourMode == SignalBehaviourMode.Flashing)
        {
            Task.Run(() =>
                _deviceManager.SendToAll(new BlinkHidCommand(stateSignal.Color, 4, 5).Create()));
        }
        else if (stateSignal.SignalBehaviourMode == SignalBehaviourMode.Fading)
        {
            // A 1.3 s fade, a 0.2 s pause and a 1.3 s fade back take about 2.8 s, which fits
            // inside the 3 s period.
            RepeatedFade(stateSignal.Color, Colors.Black,
                TimeSpan.FromSeconds(1.3), TimeSpan.FromSeconds(0.2), _timerToken);
        }
    }

    /// <summary>
    /// Sets startingColor, sends one fade, waits for that fade plus the pause, then sends the
    /// reverse fade. The 20 ms already spent is subtracted from the wait; for example, 0.8 + 0.2 −
    /// 0.02 = 0.98 s. Only the wait observes the token, so the first two sends go out even after a
    /// cancel.
    /// </summary>
    private async Task RepeatedFade(Color startingColor, Color fadeColor,
        TimeSpan fadeTargetTime, TimeSpan pauseDuration, CancellationToken cancellationToken)
    {
        await _deviceManager.SendToAll(new ColorHidCommand(startingColor).Create());
        await Task.Delay(20);
        await _deviceManager.SendToAll(
            FadeHidCommand.FromTimeSpan(fadeColor, startingColor, fadeTargetTime).Create());

        try
        {
            // A cancel from a newer ProcessState throws here, and returning skips the reverse fade
            // so it cannot overwrite the new pattern.
            await Task.Delay(fadeTargetTime + pauseDuration - TimeSpan.FromMilliseconds(20), cancellationToken);
        }
        catch
        {
            // ignored
            return;
        }

        // Catches a cancel that arrives after the delay has completed but before the reverse fade
        // is sent.
        if (cancellationToken.IsCancellationRequested)
            return;

        await _deviceManager.SendToAll(
            FadeHidCommand.FromTimeSpan(startingColor, fadeColor, fadeTargetTime).Create());
    }
}
