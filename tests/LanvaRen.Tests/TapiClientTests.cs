/*
 * Runs TapiClient against TapiStub's lines and events file. Start must open each listed line, Stop
 * must end event delivery, and StateChanged must track the calls. The shared collection keeps
 * tests from overlapping, because the stub's environment variables are process-wide.
 */
using Alvonix.Telephony;

namespace LanvaRen.Tests;

[Collection("Stand-ins")]
public class TapiClientTests
{
    [Fact]
    public void StartOpensEveryLine()
    {
        // A 600-character name checks that long names come back whole once trailing nulls are
        // trimmed.
        var longName = new string('L', 600);
        using var stub = new TapiStub($"Desk;Headset;{longName}");
        var client = new TapiClient();
        var changes = 0;
        client.LinesChanged += (_, _) => changes++;

        Assert.True(client.Start());

        Assert.Equal(3, changes);
        Assert.Equal(["Desk", "Headset", longName], client.OpenLines.Select(l => l.Name.TrimEnd('\0')));
        Assert.All(client.OpenLines, l => Assert.NotEqual(IntPtr.Zero, l.Handle));
        client.Stop();
    }

    [Fact]
    public void StopEndsTheSession()
    {
        using var stub = new TapiStub("Desk");
        var client = new TapiClient();
        var changes = 0;
        client.StateChanged += (_, _) => changes++;
        Assert.True(client.Start());

        client.Stop();
        stub.Send("newcall 1", "state 1 OFFERING");

        // Nothing signals that no event arrived, so a fixed pause gives late events time to show.
        Thread.Sleep(500);
        Assert.Equal(0, changes);
    }

    /// <summary>
    /// In the last case a duplicate newcall, a state for unknown call 9 and a numeric state must
    /// add nothing beyond Incoming then Idle.
    /// </summary>
    [Theory]
    [InlineData("newcall 1|state 1 OFFERING", "Incoming")]
    [InlineData("newcall 2|state 2 RINGBACK", "Ringing")]
    [InlineData("newcall 1|state 1 CONNECTED|newcall 2|state 2 OFFERING|state 1 DISCONNECTED|state 2 IDLE", "InACall|Incoming|Idle")]
    [InlineData("newcall 1|state 1 OFFERING|newcall 1|state 9 CONNECTED|state 1 4000", "Incoming|Idle")]
    public void StateFollowsTheCalls(string commands, string expected)
    {
        using var stub = new TapiStub("Desk");
        var client = new TapiClient();
        var states = new List<TapiState>();
        client.StateChanged += (_, s) => { lock (states) states.Add(s); };
        client.Start();

        stub.Send(commands.Split('|'));

        var want = expected.Split('|').Select(Enum.Parse<TapiState>).ToList();
        // Polls for up to five seconds, then pauses again so any extra events would fail the
        // comparison.
        for (var i = 0; i < 100 && states.Count < want.Count; i++)
            Thread.Sleep(50);
        Thread.Sleep(300);
        lock (states)
            Assert.Equal(want, states);
        Assert.Equal(want[^1], client.State);
        client.Stop();
    }
}
