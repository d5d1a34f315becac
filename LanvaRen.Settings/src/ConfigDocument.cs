/*
 * Holds every persisted setting as a TOML-serialized property. The initializers are the values
 * used when no file could be loaded. StateSignals starts empty and holds one entry per configured
 * signal.
 */
using CsToml;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LanvaRen.Settings;

[TomlSerializedObject]
public partial class ConfigDocument
{
    [TomlValueOnSerialized]
    public double DocumentVersion { get; set; } = 1.0;

    [TomlValueOnSerialized]
    public bool MinimizeToTray { get; set; } = false;

    [TomlValueOnSerialized]
    public bool CloseToTray { get; set; } = true;

    [TomlValueOnSerialized]
    public bool StartMinimized { get; set; } = false;

    [TomlValueOnSerialized]
    public List<ConfigStateSignal> StateSignals { get; set; } = [];

    [TomlValueOnSerialized]
    public double Brightness { get; set; } = 0.5;
}
