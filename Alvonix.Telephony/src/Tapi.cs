/*
 * Wraps the TAPI line functions of tapi32.dll for the rest of the library. It declares the
 * constants, structures and callback signature those functions use, imports five entry points, and
 * exposes public wrappers that return each raw result as LINEERR. The calls run in this order:
 * Initialize once to get the application handle and the device count; then, per device,
 * NegotiateVersion, GetDeviceCapabilities with the negotiated version, and OpenLine with that
 * version and the device's media modes; finally Shutdown. The handle from Initialize is the shared
 * state passed to every later wrapper, and TAPI events reach the LineCallback given to Initialize.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Serilog;
using Serilog.Core;

namespace Alvonix.Telephony
{
    public static partial class TAPI
    {
        #region Constants

        /// <summary>
        /// These are bit flags, so OpenLine can combine OWNER and MONITOR with | (0x4 | 0x2 = 0x6),
        /// and TapiClient casts the privilege parameter of a new-call message into this type.
        /// </summary>
        [Flags]
        public enum LINECALLPRIVILEGE : uint
        {
            LCP_NONE = 0x00000001,
            LCP_MONITOR = 0x00000002,
            LCP_OWNER = 0x00000004,
        }

        /// <summary>
        /// Each state is a distinct bit. TapiClient casts the first parameter of an LM_CALLSTATE
        /// message into this type, and TapiCall compares values for equality.
        /// </summary>
        public enum LINECALLSTATE : uint
        {
            LCS_IDLE = 0x00000001,
            LCS_OFFERING = 0x00000002,
            LCS_ACCEPTED = 0x00000004,
            LCS_DIALTONE = 0x00000008,
            LCS_DIALING = 0x00000010,
            LCS_RINGBACK = 0x00000020,
            LCS_BUSY = 0x00000040,
            LCS_SPECIALINFO = 0x00000080,
            LCS_CONNECTED = 0x00000100,
            LCS_PROCEEDING = 0x00000200,
            LCS_ONHOLD = 0x00000400,
            LCS_CONFERENCED = 0x00000800,
            LCS_ONHOLDPENDCONF = 0x00001000,
            LCS_ONHOLDPENDTRANSFER = 0x00002000,
            LCS_DISCONNECTED = 0x00004000,
            LCS_UNKNOWN = 0x00008000,
        }

        /// <summary>
        /// Every error code has the high bit 0x80000000 set and LE_OK is zero, so the wrappers cast
        /// the raw uint result straight into this enum. A code not listed here keeps its number,
        /// which the log messages print in hex.
        /// </summary>
        public enum LINEERR : uint
        {
            /// <summary>
            /// Success
            /// </summary>
            LE_OK = 0x00000000,
            LE_INVALAPPNAME = 0x80000015,
            LE_OPERATIONFAILED = 0x80000048,
            LE_INIFILECORRUPT = 0x8000000E,
            LE_INVALPOINTER = 0x80000035,
            LE_REINIT = 0x80000052,
            LE_NOMEM = 0x80000044,
            LE_INVALPARAM = 0x80000032,
            LE_BADDEVICEID = 0x80000002,
            LE_NODRIVER = 0x80000043,
            LE_INCOMPATIBLEAPIVERSION = 0x8000000C,
            LE_INVALAPPHANDLE = 0x80000014,
            LE_RESOURCEUNAVAIL = 0x8000004B,
            LE_UNINITIALIZED = 0x80000050,
            LE_OPERATIONUNAVAIL = 0x80000049,
            LE_NODEVICE = 0x80000042,
            LE_INCOMPATIBLEEXTVERSION = 0x8000000D,
            LE_STRUCTURETOOSMALL = 0x8000004D,
            LE_ALLOCATED = 0x80000001,
            LE_LINEMAPPERFAILED = 0x80000040,
            LE_INVALMEDIAMODE = 0x8000002F,
            LE_INVALPRIVSELECT = 0x80000036,
            LE_NOTREGISTERED = 0x80000047,
        }

        /// <summary>
        /// Message numbers start at 0 and run without gaps to 31, matching the raw message value
        /// that TapiCallback casts; the PHONE_ entries share one numbering with the line messages.
        /// </summary>
        public enum LINEMESSAGE : uint
        {
            LM_ADDRESSSTATE = 0,
            LM_CALLINFO = 1,
            LM_CALLSTATE = 2,
            LM_CLOSE = 3,
            LM_DEVSPECIFIC = 4,
            LM_DEVSPECIFICFEATURE = 5,
            LM_GATHERDIGITS = 6,
            LM_GENERATE = 7,
            LM_LINEDEVSTATE = 8,
            LM_MONITORDIGITS = 9,
            LM_MONITORMEDIA = 10,
            LM_MONITORTONE = 11,
            LM_REPLY = 12,
            LM_REQUEST = 13,
            PHONE_BUTTON = 14,
            PHONE_CLOSE = 15,
            PHONE_DEVSPECIFIC = 16,
            PHONE_REPLY = 17,
            PHONE_STATE = 18,
            LM_CREATE = 19,
            PHONE_CREATE = 20,
            LM_AGENTSPECIFIC = 21,
            LM_AGENTSTATUS = 22,
            LM_APPNEWCALL = 23,
            LM_PROXYREQUEST = 24,
            LM_REMOVE = 25,
            PHONE_REMOVE = 26,
            LM_AGENTSESSIONSTATUS = 27,
            LM_QUEUESTATUS = 28,
            LM_AGENTSTATUSEX = 29,
            LM_GROUPSTATUS = 30,
            LM_PROXYSTATUS = 31
        }

        /// <summary>
        /// The major version sits in the high 16 bits and the minor in the low 16, so V_2_2 is
        /// 0x00020002 and a larger number means a newer version.
        /// </summary>
        public enum VERSION : uint
        {
            V_1_3 = 0x00010003,
            V_1_4 = 0x00010004,
            V_2_0 = 0x00020000,
            V_2_1 = 0x00020001,
            V_2_2 = 0x00020002,
        }

        #endregion

        #region Structs

        /// <summary>
        /// This is the fixed part of the call parameters. Each Size/Offset pair locates a
        /// variable-length field stored after the fixed part, and the offset is counted from the
        /// start of the structure. LineOpen receives this struct as an out value, and OpenLine
        /// discards it.
        /// </summary>
        public struct LINECALLPARAMS
        {
            public UInt32 totalSize; // Make sure to populate this
            public UInt32 bearerMode;
            public UInt32 minRate;
            public UInt32 maxRate;
            public UInt32 mediaMode;
            public UInt32 callParamFlags;
            public UInt32 addressMode;
            public UInt32 addressID;
            public LINEDIALPARAMS dialParams;
            public UInt32 origAddressSize;
            public UInt32 origAddressOffset;
            public UInt32 displayableAddressSize;
            public UInt32 displayableAddressOffset;
            public UInt32 calledPartySize;
            public UInt32 calledPartyOffset;
            public UInt32 commentSize;
            public UInt32 commentOffset;
            public UInt32 userUserInfoSize;
            public UInt32 userUserInfoOffset;
            public UInt32 highLevelCompSize;
            public UInt32 highLevelCompOffset;
            public UInt32 lowLevelCompSize;
            public UInt32 lowLevelCompOffset;
            public UInt32 devSpecificSize;
            public UInt32 devSpecificOffset;
            public UInt32 predictiveAutoTransferStates;
            public UInt32 targetAddressSize;
            public UInt32 targetAddressOffset;
            public UInt32 sendingFlowspecSize;
            public UInt32 sendingFlowspecOffset;
            public UInt32 receivingFlowspecSize;
            public UInt32 receivingFlowspecOffset;
            public UInt32 deviceClassSize;
            public UInt32 deviceClassOffset;
            public UInt32 deviceConfigSize;
            public UInt32 deviceConfigOffset;
            public UInt32 callDataSize;
            public UInt32 callDataOffset;
            public UInt32 noAnswerTimeout;
            public UInt32 callingPartyIDSize;
            public UInt32 callingPartyIDOffset;
            public UInt32 addressType;
        }

        /// <summary>
        /// This is the fixed part of the device capabilities. The Size/Offset pairs locate strings
        /// and data in the bytes that follow it, counted from the start of the structure, which is
        /// why GetDeviceCapabilities also returns the raw buffer. totalSize is what the caller
        /// allocated, neededSize is what the full answer needs, and usedSize is how much TAPI
        /// filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LINEDEVCAPS
        {
            public uint totalSize;
            public uint neededSize;
            public uint usedSize;
            public uint providerInfoSize;
            public uint providerInfoOffset;
            public uint switchInfoSize;
            public uint switchInfoOffset;
            public uint permanentLineID;
            public uint lineNameSize;
            public uint lineNameOffset;
            public uint stringFormat;
            public uint addressModes;
            public uint numAddresses;
            public uint bearerModes;
            public uint maxRate;
            public uint mediaModes;
            public uint generateToneModes;
            public uint generateToneMaxNumFreq;
            public uint generateDigitModes;
            public uint monitorToneMaxNumFreq;
            public uint monitorToneMaxNumEntries;
            public uint monitorDigitModes;
            public uint gatherDigitsMinTimeout;
            public uint gatherDigitsMaxTimeout;
            public uint medCtlDigitMaxListSize;
            public uint medCtlMediaMaxListSize;
            public uint medCtlToneMaxListSize;
            public uint medCtlCallStateMaxListSize;
            public uint devCapFlags;
            public uint maxNumActiveCalls;
            public uint answerMode;
            public uint ringModes;
            public uint lineStates;
            public uint uuiAcceptSize;
            public uint uuiAnswerSize;
            public uint uuiMakeCallSize;
            public uint uuiDropSize;
            public uint uuiSendUserUserInfoSize;
            public uint uuiCallInfoSize;
            public LINEDIALPARAMS minDialParams;
            public LINEDIALPARAMS maxDialParams;
            public LINEDIALPARAMS defaultDialParams;
            public uint numTerminals;
            public uint terminalCapsSize;
            public uint terminalCapsOffset;
            public uint terminalTextEntrySize;
            public uint terminalTextSize;
            public uint terminalTextOffset;
            public uint devSpecificSize;
            public uint devSpecificOffset;
            public uint lineFeatures;
            public uint settableDevStatus;
            public uint deviceClassesSize;
            public uint deviceClassesOffset;
            public Guid permanentLineGuid;
            public uint addressTypes;

            public Guid protocolGuid;
            public uint availableTracking;
        }

        /// <summary>
        /// This struct is embedded inline once in LINECALLPARAMS and three times in LINEDEVCAPS, so
        /// its four fields must keep this order for those layouts to line up.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LINEDIALPARAMS
        {
            public UInt32 dialPause;
            public UInt32 dialSpeed;
            public UInt32 digitDuration;
            public UInt32 waitForDialtone;
        }

        /// <summary>
        /// A representation of the TAPI LINEEXTENSIONID structure.
        /// This structure exists for compatibility with future extensions which may have
        /// their own UUIDs. Since extensions are not implemented, this field should not
        /// be investigated or set.
        /// </summary>
        private struct LINEEXTENSIONID
        {
            public IntPtr extensionId0;
            public IntPtr extensionId1;
            public IntPtr extensionId2;
            public IntPtr extensionId3;
        }

        /// <summary>
        /// A representation of the LINEINITIALIZEEXPARAMS structure.
        /// </summary>
        /// <remarks>
        /// Note that this structure should be initialized with dwTotalSize set to the size of the structure.
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/tapi/ns-tapi-lineinitializeexparams">Microsoft Documentation</see>
        /// </remarks>
        private struct LINEINITIALIZEEXPARAMS
        {
            /// <summary>
            /// Total size of memory allocated to this structure.
            /// </summary>
            public uint dwTotalSize;

            /// <summary>
            /// Size of memory area the TAPI DLL needs to fill in to return all the information requested.
            /// </summary>
            public uint dwNeededSize;

            /// <summary>
            /// Size of the valid information in the structure.
            /// </summary>
            public uint dwUsedSize;

            /// <summary>
            /// Method by with the application will be notified of events, one of the LINEINITIALIZEEXOPTION_* constants.
            /// </summary>
            public uint dwOptions;

            /// <summary>
            /// A Win32 event handle.
            /// </summary>
            public IntPtr hEvent;

            /// <summary>
            /// A completion port
            /// </summary>
            public IntPtr hCompletionPort;

            /// <summary>
            /// The user-supplied key to be returned to the application in each I/O completion notification.
            /// </summary>
            public uint dwCompletionKey;
        }

        #endregion

        #region Delegates

        /// <summary>
        /// TAPI calls this notification signature. Whether id is a device or a call handle depends
        /// on the message: TapiClient reads the call from id for LM_CALLSTATE but from param2 for
        /// LM_APPNEWCALL.
        /// </summary>
        public delegate void LineCallback(
            uint id,
            uint message,
            IntPtr callbackInstance,
            // These parameters indicate context and may mean different things for each message
            IntPtr param1,
            IntPtr param2,
            IntPtr param3);

        #endregion

        #region Methods

        /// <summary>
        /// Fills a buffer that the caller allocates and frees. The buffer must begin with its own
        /// size in totalSize; TAPI writes neededSize and usedSize back into it.
        /// </summary>
        [LibraryImport("tapi32.dll", EntryPoint = "lineGetDevCapsW")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static partial UInt32 LineGetDevCaps(
            IntPtr hLineApp,
            uint deviceID,
            uint apiVersion,
            uint extVersion,
            IntPtr lineDevCapsPointer);

        /// <summary>
        /// Registers the application, reports the number of line devices and hooks up the callback.
        /// apiVersion is in/out, and the call uses the stdcall convention.
        /// </summary>
        [LibraryImport("tapi32.dll", EntryPoint = "lineInitializeExW")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
        [return: MarshalAs(UnmanagedType.U4)]
        private static partial UInt32 LineInitializeEx(
            out IntPtr phLineApp,
            IntPtr hInstance,
            LineCallback callback,
            [MarshalAs(UnmanagedType.LPWStr)] string? friendlyAppName,
            out int numDevs,
            ref uint apiVersion,
            ref LINEINITIALIZEEXPARAMS initializeExParams);

        /// <summary>
        /// Chooses a version inside [apiLowVersion, apiHighVersion] for one device; the extension
        /// ID output is discarded by the only caller.
        /// </summary>
        [LibraryImport("tapi32.dll", EntryPoint = "lineNegotiateAPIVersion")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static unsafe partial UInt32 LineNegotiateAPIVersion(
            IntPtr hLineApp,
            UInt32 deviceID,
            UInt32 apiLowVersion,
            UInt32 apiHighVersion,
            out UInt32 apiVersion,
            out LINEEXTENSIONID extensionID);

        /// <summary>
        /// Opens one device with the given privileges and media modes, and returns the line handle
        /// through lineHandle.
        /// </summary>
        [LibraryImport("tapi32.dll", EntryPoint = "lineOpen")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static unsafe partial UInt32 LineOpen(
            IntPtr hLineApp,
            UInt32 deviceID,
            out IntPtr lineHandle,
            UInt32 apiVersion,
            UInt32 extVersion,
            IntPtr callbackInstance,
            UInt32 privileges,
            UInt32 mediaModes,
            out LINECALLPARAMS lineParams);

        [LibraryImport("tapi32.dll", EntryPoint = "lineShutdown")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static partial UInt32 LineShutdown(IntPtr hLineApp);

        public static LINEERR Initialize(out IntPtr hLineApp, LineCallback callback, out int deviceNumber)
        {
            // dwTotalSize must equal the marshaled size so TAPI knows how much of the structure it
            // may read and write; hEvent stays zero because the hidden-window option uses no
            // event.
            LINEINITIALIZEEXPARAMS initExParams = new()
            {
                dwTotalSize = (uint)Marshal.SizeOf<LINEINITIALIZEEXPARAMS>(),
                // LINEINITIALIZEEXOPTION_USEHIDDENWINDOW, the mechanism that delivers events to the callback.
                dwOptions = 1,
                hCompletionPort = IntPtr.Zero,
                dwCompletionKey = 0
            };

            // This is the highest version offered. TAPI writes a value back into apiVersion, but
            // that value is not returned from here; each device negotiates its own version later.
            uint apiVersion = (uint)VERSION.V_2_2;

            // deviceNumber receives the count of line devices, which Start uses as the exclusive
            // upper bound of device IDs.
            uint result = LineInitializeEx(
                out hLineApp,
                IntPtr.Zero,
                callback,
                "Alvonix TAPI Client",
                out deviceNumber,
                ref apiVersion,
                ref initExParams);

            // Any nonzero result is a LINEERR code, and hLineApp is meaningful only when the
            // result is LE_OK.
            return (LINEERR)result;
        }

        /// <summary>
        /// Ends the TAPI session, which closes its open lines; no callback follows.
        /// </summary>
        public static LINEERR Shutdown(IntPtr hLineApp)
        {
            return (LINEERR)LineShutdown(hLineApp);
        }

        /// <summary>
        /// Offers the range V_2_0 to V_2_2. On failure, the output is still cast from whatever was
        /// written, and TapiLine ignores it in that case.
        /// </summary>
        public static LINEERR NegotiateVersion(IntPtr hLineApp, uint deviceId, out VERSION negotiatedVersion)
        {
            uint result = LineNegotiateAPIVersion(
                hLineApp,
                deviceId,
                (uint)VERSION.V_2_0,
                (uint)VERSION.V_2_2,
                out uint negotiatedVersionInt,
                out LINEEXTENSIONID _);

            negotiatedVersion = (VERSION)negotiatedVersionInt;

            return (LINEERR)result;
        }

        /// <summary>
        /// Reads the capabilities of one device into unmanaged memory, starting with 1024 bytes.
        /// While TAPI answers LE_STRUCTURETOOSMALL, or LE_OK with a neededSize above the buffer size,
        /// it repeats with the neededSize TAPI wrote back.
        /// On LE_OK, rawCapabilities holds the first usedSize bytes, including the variable-length
        /// part the struct does not cover; otherwise it stays empty.
        /// </summary>
        public static LINEERR GetDeviceCapabilities(
            IntPtr hLineApp,
            uint deviceId,
            uint negotiatedVersion,
            out LINEDEVCAPS deviceCapabilities,
            out byte[] rawCapabilities)
        {
            deviceCapabilities = new LINEDEVCAPS { };
            rawCapabilities = [];

            // Example: the first pass offers 1024 bytes. If TAPI answers LE_OK with neededSize
            // 1400, the block is freed, 1400 bytes are allocated and the call repeats; the loop
            // stops once neededSize is at most totalSize.
            int needed = 1024;
            LINEERR result;
            do
            {
                // totalSize is set before the struct is copied into the block, because TAPI reads
                // it from the buffer to learn how many bytes it may fill.
                deviceCapabilities.totalSize = (uint)needed;
                IntPtr capsMemoryBlock = Marshal.AllocHGlobal(needed);
                Marshal.StructureToPtr(deviceCapabilities, capsMemoryBlock, true);

                result = (LINEERR)LineGetDevCaps(hLineApp, deviceId, negotiatedVersion, 0, capsMemoryBlock);

                // The header is read back even on failure, because an LE_STRUCTURETOOSMALL answer
                // also reports neededSize for the next pass.
                deviceCapabilities = Marshal.PtrToStructure<LINEDEVCAPS>(capsMemoryBlock);
                needed = (int)deviceCapabilities.neededSize;
                if (result == LINEERR.LE_OK)
                {
                    // Only usedSize bytes are copied, so rawCapabilities covers the fixed part
                    // plus the variable data TAPI actually wrote.
                    rawCapabilities = new byte[deviceCapabilities.usedSize];
                    Marshal.Copy(capsMemoryBlock, rawCapabilities, 0, (int)deviceCapabilities.usedSize);
                }

                // The block is freed on every pass before deciding whether to retry, so no
                // allocation outlives this method.
                Marshal.FreeHGlobal(capsMemoryBlock);
            } while (result == LINEERR.LE_STRUCTURETOOSMALL ||
                     (result == LINEERR.LE_OK && deviceCapabilities.neededSize > deviceCapabilities.totalSize));

            // On an error other than LE_STRUCTURETOOSMALL the loop exits at once, and
            // deviceCapabilities then holds whatever header TAPI wrote.
            return result;
        }

        /// <summary>
        /// Messages about this line reach the callback passed to Initialize, carrying the zero
        /// callbackInstance given here, so handlers tell lines and calls apart only by the id and
        /// parameters.
        /// </summary>
        public static LINEERR OpenLine(
            IntPtr hLineApp,
            uint deviceId,
            out IntPtr lineHandle,
            uint negotiatedVersion,
            uint mediaModes)
        {
            uint result = LineOpen(
                hLineApp,
                deviceId,
                out lineHandle,
                negotiatedVersion,
                0, // extVersion; not supported
                IntPtr.Zero, // callbackInstance; not supported
                (uint)(
                    LINECALLPRIVILEGE.LCP_OWNER
                    | LINECALLPRIVILEGE.LCP_MONITOR), // We want owner access for all calls
                mediaModes,
                out LINECALLPARAMS _);

            return (LINEERR)result;
        }

        #endregion
    }
}
