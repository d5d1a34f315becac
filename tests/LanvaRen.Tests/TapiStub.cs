using System.Runtime.InteropServices;

namespace LanvaRen.Tests;

/// <summary>
/// Points the TAPI stand-in at the given lines and at a fresh events file, through native setenv,
/// which is what the stand-in reads. Tests that use the stand-ins share one collection, so the
/// variables of one test never reach another's client.
/// </summary>
public sealed class TapiStub : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanvaren-tapi").FullName;

    public TapiStub(string lines)
    {
        EventsPath = Path.Join(_dir, "events");
        File.WriteAllText(EventsPath, "");
        SetEnv("TAPI_STUB_LINES", lines, 1);
        SetEnv("TAPI_STUB_EVENTS", EventsPath, 1);
    }

    public string EventsPath { get; }

    /// <summary>Appends commands, one a line, for the stand-in to deliver.</summary>
    public void Send(params string[] commands) => File.AppendAllLines(EventsPath, commands);

    public void Dispose() => Directory.Delete(_dir, true);

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);
}

[CollectionDefinition("Stand-ins", DisableParallelization = true)]
public class StandInCollection;
