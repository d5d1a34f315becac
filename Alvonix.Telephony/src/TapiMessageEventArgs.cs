/*
 * Carries one TAPI callback unchanged as event data. Id and the three parameters mean different
 * things per Message; for LM_CALLSTATE, Id is the call and Param1 its new state.
 */
namespace Alvonix.Telephony
{
    using System;

    public static partial class TAPI
    {
        public class TapiMessageEventArgs(
            uint id,
            LINEMESSAGE message,
            IntPtr callbackInstance,
            IntPtr param1,
            IntPtr param2,
            IntPtr param3) : EventArgs
        {
            public uint Id { get; } = id;
            public LINEMESSAGE Message { get; } = message;
            public IntPtr CallbackInstance { get; } = callbackInstance;
            public IntPtr Param1 { get; } = param1;
            public IntPtr Param2 { get; } = param2;
            public IntPtr Param3 { get; } = param3;
        }
    }
}
