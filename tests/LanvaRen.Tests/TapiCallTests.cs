/*
 * Checks how TapiCall reports state changes: SetCallState returns whether the state actually
 * changed. Moving to disconnected or idle after another state raises CallEnded once and keeps that
 * final state.
 */
using Alvonix.Telephony;
using static Alvonix.Telephony.TAPI;

namespace LanvaRen.Tests;

public class TapiCallTests
{
    [Fact]
    public void UnchangedStateReturnsFalse()
    {
        var call = new TapiCall(1);
        // A fresh call must report no change when set to idle.
        Assert.False(call.SetCallState(LINECALLSTATE.LCS_IDLE));
        Assert.True(call.SetCallState(LINECALLSTATE.LCS_OFFERING));
        Assert.False(call.SetCallState(LINECALLSTATE.LCS_OFFERING));
    }

    [Theory]
    [InlineData(LINECALLSTATE.LCS_DISCONNECTED)]
    [InlineData(LINECALLSTATE.LCS_IDLE)]
    public void DisconnectedOrIdleAfterAnotherStateEndsTheCall(LINECALLSTATE final)
    {
        var call = new TapiCall(1);
        var ended = 0;
        call.CallEnded += c => ended++;

        // A different state comes first, and it must not end the call.
        call.SetCallState(LINECALLSTATE.LCS_CONNECTED);
        Assert.Equal(0, ended);
        call.SetCallState(final);

        Assert.Equal(1, ended);
        Assert.Equal(final, call.CallState);
    }
}
