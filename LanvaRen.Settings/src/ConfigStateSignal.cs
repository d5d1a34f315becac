/*
 * One StateSignals entry, pairing a TapiState with a color and a signal behaviour mode, both kept
 * as optional strings.
 */
using CsToml;
using Alvonix.Telephony;
using System.Diagnostics.CodeAnalysis;

namespace LanvaRen.Settings;

[TomlSerializedObject]
public partial class ConfigStateSignal
{
    [TomlValueOnSerialized]
    public TapiState State { get; set; }

    [TomlValueOnSerialized]
    public string? Color { get; set; }

    [TomlValueOnSerialized]
    public string? SignalBehaviourMode { get; set; }
}
