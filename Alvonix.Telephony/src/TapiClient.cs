/*
 * Drives a TAPI session and reduces its calls to one TapiState. Start initializes TAPI with the
 * callback, then tries to negotiate, read capabilities and open every device, adding each success
 * to OpenLines and raising LinesChanged. Incoming messages flow from TapiCallback.Message to
 * CallbackOnMessage: LM_APPNEWCALL registers a TapiCall in _activeCalls, and LM_CALLSTATE updates
 * it, recomputes State and raises StateChanged on a change. Ended calls remove themselves through
 * CallEnded. Stop ends the session and releases the callback handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using static Alvonix.Telephony.TAPI;

namespace Alvonix.Telephony
{
    public class TapiClient
    {
        private static readonly ILogger Log = Serilog.Log.ForContext("Tag", nameof(TapiClient));

        public TapiClient()
        {
            // The GCHandle keeps the delegate reachable by the garbage collector while TAPI holds
            // a pointer to it; Stop frees the handle.
            _callbackHandle = System.Runtime.InteropServices.GCHandle.Alloc(_callback.NativeCallback);
            _callback.Message += CallbackOnMessage;
        }

        public TapiState State { get; private set; }

        #region Events

        public event EventHandler? LinesChanged;
        public event EventHandler<TapiState>? StateChanged;

        #endregion

        #region Fields
        /// <summary>
        /// Stays zero until Start runs Initialize. Each TapiLine copies the value when it is
        /// constructed.
        /// </summary>
        private IntPtr _hLineApp;
        private readonly TapiCallback _callback = new();
        private System.Runtime.InteropServices.GCHandle _callbackHandle;

        /// <summary>
        /// Holds one entry per call ID, because HandleNewCall ignores IDs already present; calls
        /// leave the list through CallOnEnded.
        /// </summary>
        private readonly List<TapiCall> _activeCalls = [];

        public List<TapiLine> OpenLines { get; } = [];

        #endregion

        #region Methods

        public bool Start()
        {
            var result = Initialize(out _hLineApp, _callback.NativeCallback, out var deviceNumber);

            if (result != LINEERR.LE_OK)
            {
                Log.Error("Failed to initialize TAPI: {@ERR} (0x{ERRCODE:X8})", result, (uint)result);
                return false;
            }

            Log.Information("TAPI Initialized. Devices found: {Count}", deviceNumber);

            // Device IDs run from 0 to deviceNumber - 1. A device that fails any step is skipped,
            // and the remaining devices are still tried.
            for (uint deviceId = 0; deviceId < deviceNumber; deviceId++)
            {
                OpenLine(deviceId);
            }

            return true;
        }

        /// <summary>
        /// Shuts TAPI down, which closes the open lines, then releases the handle that keeps the
        /// callback delegate reachable. A repeated shutdown only fails, and the IsAllocated check
        /// makes repeated calls harmless.
        /// </summary>
        public void Stop()
        {
            Shutdown(_hLineApp);
            if (_callbackHandle.IsAllocated)
                _callbackHandle.Free();
        }

        private void OpenLine(uint deviceId)
        {
            TapiLine line = new(_hLineApp, deviceId);

            if (!line.NegotiateTapiVersion())
                return;

            if (!line.AcquireDeviceCapabilities())
                return;

            Log.Debug("Device {Name} ({Id}) acquired capabilities with negotiated version: {@NegotiatedVersion}",
                line.Name, deviceId, line.NegotiatedVersion);

            if (!line.Open())
                return;

            OpenLines.Add(line);

            Log.Information("Line {Name} ({Id}) opened successfully", line.Name, deviceId);

            LinesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void HandleNewCall(uint callId)
        {
            // A repeated new-call message for a known ID is ignored, so no duplicate entry or
            // extra handler is created.
            if (_activeCalls.Any(c => c.Id == callId))
                return;

            TapiCall call = new(callId);
            call.CallEnded += CallOnEnded;

            _activeCalls.Add(call);
        }

        private void HandleCallStateChange(uint callId, LINECALLSTATE callState)
        {
            if (callState == LINECALLSTATE.LCS_UNKNOWN)
                return;

            var call = _activeCalls.FirstOrDefault(c => c.Id == callId);
            // A state change for a call never announced by LM_APPNEWCALL is dropped.
            if (call == null)
                return;

            if (!call.SetCallState(callState))
                return;

            // Priority is CONNECTED, then OFFERING, then RINGBACK, else Idle; one connected call
            // plus one offering gives InACall. A call that just ended was already removed by
            // CallOnEnded inside SetCallState, so it does not count here.
            var callStatus = TapiState.Idle;

            if (_activeCalls.Any(c => c.CallState == LINECALLSTATE.LCS_CONNECTED))
                callStatus = TapiState.InACall;
            else if (_activeCalls.Any(c => c.CallState == LINECALLSTATE.LCS_OFFERING))
                callStatus = TapiState.Incoming;
            else if (_activeCalls.Any(c => c.CallState == LINECALLSTATE.LCS_RINGBACK))
                callStatus = TapiState.Ringing;

            // StateChanged fires only when the combined state actually differs.
            if (State == callStatus)
                return;

            Log.Debug("    State changed to {CalculatedState}", callStatus);
            State = callStatus;
            StateChanged?.Invoke(this, callStatus);
        }

        private void CallbackOnMessage(object? sender, TapiMessageEventArgs e)
        {
            Log.Debug("Callback received {Message} (0x{MessageInt:X8}), associated ID: 0x{Id:X8}",
                e.Message, (uint)e.Message, e.Id);

            switch (e.Message)
            {
                case LINEMESSAGE.LM_APPNEWCALL:
                    {
                        // For LM_APPNEWCALL the call handle is in Param2, not Id.
                        var address = (uint)e.Param1;
                        var callId = (uint)e.Param2;
                        var privilege = (LINECALLPRIVILEGE)e.Param3;

                        Log.Debug("    New Call 0x{Address:X8}  0x{Call:X8}  {Privilege}", address, callId, privilege);
                        HandleNewCall(callId);

                        break;
                    }
                case LINEMESSAGE.LM_CALLSTATE:
                    {
                        var callId = e.Id;
                        var callState = (LINECALLSTATE)e.Param1;

                        Log.Debug("    Call State Changed 0x{CallId:X8}  {CallState}", callId, callState);
                        HandleCallStateChange(callId, callState);

                        break;
                    }
            }
        }

        private void CallOnEnded(TapiCall call)
        {
            call.CallEnded -= CallOnEnded;
            _activeCalls.Remove(call);
        }

        #endregion
    }
}
