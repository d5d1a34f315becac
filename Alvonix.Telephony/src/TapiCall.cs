/*
 * Tracks the TAPI state of one call and raises CallEnded when a change moves it to disconnected,
 * or back to idle from any other state.
 */
namespace Alvonix.Telephony;

using static TAPI;

public class TapiCall(uint id)
{
    #region Properties

    public uint Id { get; } = id;

    public LINECALLSTATE CallState { get; private set; } = LINECALLSTATE.LCS_IDLE;

    #endregion

    #region Events

    public event Action<TapiCall>? CallEnded;

    #endregion

    public bool SetCallState(LINECALLSTATE callState)
    {
        if (callState == CallState)
            return false;

        // Example: OFFERING to IDLE ends the call, while IDLE to IDLE never gets here because the
        // equality check returns first.
        var ended = callState == LINECALLSTATE.LCS_DISCONNECTED ||
                    (callState == LINECALLSTATE.LCS_IDLE && CallState != LINECALLSTATE.LCS_IDLE);

        CallState = callState;

        if (!ended)
            return true;

        CallEnded?.Invoke(this);

        return true;
    }
}
