/*
 * Bindable model of how one TapiState shows on the LEDs: a colour and a SignalBehaviourMode. The
 * MVVM toolkit generates Color and SignalBehaviourMode properties from the two fields and calls
 * the partial On...Changed hooks after each assignment. Those hooks re-raise the new value as
 * plain events, which DeviceController handles to save the config and refresh the LEDs. Instances
 * come either from FromConfig or from the DefaultStateSignals table.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Alvonix.Telephony;
using LanvaRen.Settings;

namespace LanvaRen.Avalonia.Models;

public partial class StateSignal : ObservableObject
{
    [ObservableProperty] private Color _color;
    [ObservableProperty] private SignalBehaviourMode _signalBehaviourMode;

    public StateSignal(TapiState state, Color color, SignalBehaviourMode behaviourMode)
    {
        State = state;
        // Each instance gets its own list of every mode, so a picker in the UI can bind to it.
        SignalBehaviourModes = SignalBehaviourMode.List.ToList();
        // The fields are assigned directly rather than through the generated properties, so
        // construction fires neither change event.
        _color = color;
        _signalBehaviourMode = behaviourMode;
    }

    public TapiState State { get; }
    public List<SignalBehaviourMode> SignalBehaviourModes { get; }

    /// <summary>
    /// Fallback signals for states that are missing from config; every default starts in Special
    /// mode.
    /// </summary>
    public static readonly IReadOnlyDictionary<TapiState, StateSignal> DefaultStateSignals =
        new Dictionary<TapiState, StateSignal>
        {
            { TapiState.Idle, new StateSignal(TapiState.Idle, Color.FromRgb(0, 255, 0), Models.SignalBehaviourMode.Special) },
            { TapiState.Ringing, new StateSignal(TapiState.Ringing, Color.FromRgb(0, 0, 255), Models.SignalBehaviourMode.Special) },
            {
                TapiState.Incoming,
                new StateSignal(TapiState.Incoming, Color.FromRgb(255, 160, 0), Models.SignalBehaviourMode.Special)
            },
            {
                TapiState.InACall,
                new StateSignal(TapiState.InACall, Color.FromRgb(255, 0, 0), Models.SignalBehaviourMode.Special)
            },
            {
                TapiState.Missed,
                new StateSignal(TapiState.Missed, Color.FromRgb(0, 255, 255), Models.SignalBehaviourMode.Special)
            }
        };

    public static StateSignal FromConfig(ConfigStateSignal configStateSignal)
    {
        // The TryParse result is ignored, so a colour string that cannot be parsed leaves color as
        // default(Color).
        Color.TryParse(configStateSignal.Color, out var color);
        // SmartEnum's FromValue throws for a stored mode string that matches no instance.
        return new StateSignal(configStateSignal.State, color,
            Models.SignalBehaviourMode.FromValue(configStateSignal.SignalBehaviourMode));
    }

    public event EventHandler<Color>? ColorChanged;
    public event EventHandler<SignalBehaviourMode>? BehaviourModeChanged;

    partial void OnColorChanged(Color value)
    {
        ColorChanged?.Invoke(this, value);
    }

    partial void OnSignalBehaviourModeChanged(SignalBehaviourMode value)
    {
        BehaviourModeChanged?.Invoke(this, value);
    }
}
