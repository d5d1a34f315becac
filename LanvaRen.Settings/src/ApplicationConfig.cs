/*
 * Loads the settings document from config.toml in the given directory and writes it back as TOML.
 * If the file is missing or cannot be read, it uses defaults instead. Callers change
 * ConfigDocument in place and then call RequestSave. Save requests are throttled so that a burst
 * of them becomes one write, and a semaphore lets only one write run at a time. The constructor
 * also writes once after loading.
 */
using CsToml;
using CsToml.Extensions;
using CsToml.Formatter.Resolver;
using Alvonix.Telephony;
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace LanvaRen.Settings;

public class ApplicationConfig
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Tag", nameof(ApplicationConfig));

    private readonly Subject<Unit> _saveRequestSubject = new();
    private readonly SemaphoreSlim _saveQueueSemaphore = new(1);

    /// <summary>
    /// Header styles write nested tables and arrays of tables under their own [section] headers
    /// instead of inline.
    /// </summary>
    private readonly CsTomlSerializerOptions _options = CsTomlSerializerOptions.Default with
    {
        SerializeOptions = new SerializeOptions()
        {
            TableStyle = TomlTableStyle.Header,
            ArrayStyle = TomlArrayStyle.Header
        }
    };

    private readonly string _configDirectory;
    private readonly string _configPath;

    public ConfigDocument ConfigDocument { get; }

    public ApplicationConfig(string configDirectory)
    {
        try
        {
            TomlValueFormatterResolver.Register<ConfigDocument>();
            TomlValueFormatterResolver.Register<ConfigStateSignal>();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to register TOML formatters");
        }
        
        _configDirectory = configDirectory;
        _configPath = Path.Join(_configDirectory, "config.toml");
        // Throttle fires only after one second passes with no new request, so rapid RequestSave
        // calls produce a single write on a timer thread.
        _saveRequestSubject.Throttle(TimeSpan.FromSeconds(1)).Subscribe(_ => InternalSave());

        ConfigDocument = InitializeConfig();

        // Writing right away adds to config.toml the default values of any properties the loaded
        // file lacked.
        InternalSave(); //save after init to make sure new options get saved if present
    }

    private ConfigDocument InitializeConfig()
    {
        ConfigDocument? config = null;

        if (Path.Exists(_configPath))
        {
            try
            {
                config = CsTomlFileSerializer.Deserialize<ConfigDocument>(_configPath, _options);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load config, creating new");
            }
        }
        
        // Both a missing file and a failed parse leave config null, which falls back to a default
        // document.
        config ??= new ConfigDocument();

        return config;
    }

    public void RequestSave()
    {
        Log.Debug("Requesting save");
        _saveRequestSubject.OnNext(Unit.Default);
    }

    private void InternalSave()
    {
        // The constructor's save and throttled saves run on different threads, so this keeps their
        // writes to the same file from overlapping.
        _saveQueueSemaphore.Wait();
        try
        {
            Directory.CreateDirectory(_configDirectory);
            CsTomlFileSerializer.Serialize(_configPath, ConfigDocument, _options);
            Log.Verbose("Successfully saved config");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save config");
        }
        // Errors are caught above, so the release runs after both a successful and a failed write.
        _saveQueueSemaphore.Release();
    }
}
