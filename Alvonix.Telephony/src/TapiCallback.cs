/*
 * Turns raw TAPI notifications into a .NET event. Each native call is wrapped in
 * TapiMessageEventArgs, with the message cast to LINEMESSAGE.
 */
namespace Alvonix.Telephony;

public static partial class TAPI
{
    public class TapiCallback
    {
        #region Properties

        public LineCallback NativeCallback { get; }

        #endregion

        #region Events

        public event EventHandler<TapiMessageEventArgs>? Message;

        #endregion

        #region Constructors

        public TapiCallback()
        {
            // Storing the bound method once keeps one delegate instance, so the object TapiClient
            // keeps alive is the same one it passes to Initialize.
            NativeCallback = HandleNativeCallback;
        }

        #endregion

        private void HandleNativeCallback(uint id, uint message, IntPtr callbackInstance, IntPtr param1, IntPtr param2,
            IntPtr param3)
        {
            Message?.Invoke(this,
                new TapiMessageEventArgs(id, (LINEMESSAGE)message, callbackInstance, param1, param2, param3));
        }
    }
}

public enum TapiState
{
    Idle,
    Incoming,
    Ringing,
    InACall,
    Missed
}
