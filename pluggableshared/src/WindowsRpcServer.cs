using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Ixbeza.Common;

namespace pluggableshared
{
    /// <summary>
    /// Wraps a native RPC server handle from messageBrokerWrapper.dll. A non-zero _hRpcServer means
    /// the server is started. StopRpcServer destroys the handle and clears the field.
    /// </summary>
    public class WindowsRpcServer : IRpcServer
    {
        // Encapsulate the messagebroker wrapper dll into a class.
        // It may be safer to call the messagebroker functionality from a program executable
        // and call that with process.start instead of using the wrapper dll here
        // but for now we will try imports.

        // The component plugin will add this class as their rpc server as the supported
        // implementation for IRpcServer instead of using UnsupportedRpcServer.

        // Keep wrapper functions free of anything extra, encapsulate as much as we can into non-wrapper level functions.
        private readonly ILogService _logger;
        private readonly IEnvironment _environment;

        /// <summary>
        /// Zero means there is no server. ReceiveMessage and SendStatusMessage then return false
        /// without calling native code.
        /// </summary>
        private IntPtr _hRpcServer;

        private const uint ErrorInvalidParameter = 87;
        private const uint ErrorTimeout = 1460;

        /*
        Helper methods
 
        The library may experience problems starting from .NET if the additional path
        where it is stored is not added to the PATH environment variable.
        To do this see https://msdn.microsoft.com/en-us/library/system.diagnostics.processstartinfo.environmentvariables(v=vs.110).aspx
        or use 'SetDllDirectory' Win32 API as described here : http://msdn.microsoft.com/en-us/library/windows/desktop/ms686203(v=vs.85).aspx

        The current solution is to reference the fullpath that the dll is in and use dllimport to import it.
         */

        // LoadLibrary is kind of a hack/brute force. The import for the functions will allow Csharp to find it in the PATH,
        // but manually loading the library on top of that seems to make the looping fixes always work,
        // while without it, it seems to sometimes work.
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern uint GetLastError();

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// The returned int is cast straight to MessageBrokerReturnValue, so native codes and enum
        /// values must line up.
        /// </summary>
        [DllImport("messageBrokerWrapper.dll", EntryPoint = "CreateRpcServer", CharSet = CharSet.Ansi)]
        private static extern int CreateRpcServer(
            string componentId,
            int timeoutMs,
            int accessLevel,
            bool requireEncryption,
            ref IntPtr hRpcServer);

        [DllImport("messageBrokerWrapper.dll", EntryPoint = "DestroyRpcServer", CharSet = CharSet.Ansi)]
        private static extern bool DestroyRpcServer(IntPtr hRpcServer);

        /// <summary>
        /// Each size goes in as the capacity of its StringBuilder and comes back from native code.
        /// The payload size is handed to the caller.
        /// </summary>
        [DllImport("messageBrokerWrapper.dll", EntryPoint = "ReceiveMessage", CharSet = CharSet.Ansi)]
        private static extern bool ReceiveMsgBrokerMessage(
            IntPtr hRpcServer,
            ref int messageId,
            StringBuilder lpszClientId,
            ref uint dwClientIdSize,
            StringBuilder lpszComponent,
            ref uint dwComponentSize,
            StringBuilder lpszPayload,
            ref uint dwPayloadSize);

        [DllImport("messageBrokerWrapper.dll", EntryPoint = "SendStatusMessage", CharSet = CharSet.Ansi)]
        private static extern bool SendActionResponse(IntPtr hRpcServer, string lpcszClientId, int statusCode, int errorCode, string errorMessage);

        [DllImport("messageBrokerWrapper.dll", EntryPoint = "UnpackActionMessage", CharSet = CharSet.Ansi)]
        private static extern bool UnpackActionPayload(
            string message,	// payload
            int messageSize,
            ref uint actionTypeSize,
            StringBuilder actionType,
            ref uint actionPayloadSize,
            StringBuilder actionPayload
        );

        /// <summary>
        ///	Measurements
        ///	The RPC library under Linux and Windows has some limitations.
        ///	ClientId must be no longer than 64 characters. This includes null terminator if Windows platform is used.
        ///	Component must be no longer than 64 characters. This includes null terminator if Windows platform is used.
        ///	Payload must be no longer than 2048 characters. This includes null terminator if Windows platform is used.
        /// </summary>
        private readonly uint MaxDefaultClientIdLength = 64;

        private readonly uint MaxDefaultComponentLength = 64;
        private readonly uint MaxDefaultPayloadLength = 2048;

        // msg action type and payload expected sizes.
        private readonly uint MaxDefaultActionTypeLength    = 248;
        /// <summary>
        /// These serve as both the StringBuilder capacities and the in/out sizes passed to
        /// UnpackActionMessage.
        /// </summary>
        private readonly uint MaxDefaultActionPayloadLength = 1024;

        public WindowsRpcServer(ILogService logger, IEnvironment env)
        {
            _logger = logger;
            _environment = env;

            // A missing DLL is only logged and construction still succeeds. The first native call
            // then loads the DLL by the normal search or throws.
            string wrapperDllFullpath = Path.Combine(_environment.ComponentPath, "messageBrokerWrapper.dll");
            if (File.Exists(wrapperDllFullpath))
            {
                // The returned module handle is not kept, so the DLL stays loaded for the life of
                // the process.
                LoadLibrary(wrapperDllFullpath);
            }
            else
            {
                _logger.Log(LogLevel.Error, "Unable to load messagebroker from path: " + wrapperDllFullpath);
            }
        }

        public bool IsRunning()
        {
            return _hRpcServer != IntPtr.Zero;
        }

        public MessageBrokerReturnValue StartRpcServer(string componentId, int timeoutMs, AccessLevel accessLevel, bool requireEncryption)
        {
            // CreateRpcServer writes the new handle into _hRpcServer by ref, and IsRunning reads
            // it.
            return (MessageBrokerReturnValue)CreateRpcServer(componentId, timeoutMs, (int)accessLevel, requireEncryption, ref _hRpcServer);
        }

        /// <summary>
        /// Non-wrapper functions
        /// </summary>
        public void StopRpcServer()
        {
            if (_hRpcServer != IntPtr.Zero)
            {
                DestroyRpcServer(_hRpcServer);
                // Cleared after destroying, so a second Stop does nothing and IsRunning reports
                // false. The native result is not checked.
                _hRpcServer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Calls the wrapper's ReceiveMessage.
        /// 
        /// Wrapper's function will return true if the message was received, false if not, which means there is no need to stop
        /// or try to restart the wrapper. Unexpected error codes from Windows are logged.
        /// </summary>
        public bool ReceiveMessage(out int messageId, out string lpszClientId, out string lpszComponent, out string lpszPayload, out uint payloadSize)
        {
            bool ret = false;
            // Outputs are set before the try so that every path, including the early return and
            // the catch, leaves them empty rather than unassigned.
            lpszClientId = "";
            lpszComponent = "";
            lpszPayload = "";
            payloadSize = 0;
            messageId = 0;

            try
            {
                if (_hRpcServer == IntPtr.Zero)
                {
                    return ret;
                }

                // Need to setup string builders here, setting up in circular code messes up buffer size,
                // your Client[dwClientSize] would be cap'd to max limit once the buffer is shared.
                uint dwClientIdSize = MaxDefaultClientIdLength;
                uint dwComponentSize = MaxDefaultComponentLength;
                uint dwPayloadSize = MaxDefaultPayloadLength;

                StringBuilder clientIdStringBuilder = new StringBuilder((int)dwClientIdSize);
                StringBuilder componentStringBuilder = new StringBuilder((int)dwComponentSize);
                StringBuilder payloadStringBuilder = new StringBuilder((int)dwPayloadSize);

                ret = ReceiveMsgBrokerMessage(_hRpcServer, ref messageId, clientIdStringBuilder, ref dwClientIdSize, componentStringBuilder,
                    ref dwComponentSize, payloadStringBuilder, ref dwPayloadSize);

                // Outputs are filled only on success. On failure they stay empty.
                if (ret)
                {
                    lpszClientId = clientIdStringBuilder.ToString();
                    lpszComponent = componentStringBuilder.ToString();
                    lpszPayload = payloadStringBuilder.ToString();
                    payloadSize = dwPayloadSize;
                }
                else
                {
                    // Read right after the failed call. Zero means no error code was set, and it
                    // is not logged.
                    uint err = GetLastError();
                    // ERROR_TIMEOUT and ERROR_INVALID_PARAMETER are expected during normal messagebroker comms
                    // and are not logged.
                    if (err > 0
                            && err != ErrorTimeout
                            && err != ErrorInvalidParameter
                    )
                    {
                        _logger.Log(LogLevel.Warning, $"WindowsRpcServer failed to receive message. error: {err}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warning, "WindowsRpcServer Encountered an exception while receiving: " + e.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Calls the wrapper's SendStatusMessage.
        /// 
        /// Wrapper's function will return true if the message was sent, false if not, which means there is no need to stop
        /// or try to restart the wrapper.
        /// </summary>
        public bool SendStatusMessage(string lpcszClientId, StatusCode statusCode, int errorCode, string errorMessage)
        {
            bool ret = false;

            try
            {
                // With no server this returns false, the same result as a failed send.
                if (_hRpcServer == IntPtr.Zero)
                {
                    return ret;
                }

                // StatusCode is passed as its int value, so enum numbers must match the native
                // status codes.
                ret = SendActionResponse(_hRpcServer, lpcszClientId, (int)statusCode, errorCode, errorMessage);
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warning, "WindowsRpcServer encountered an exception while sending: " + e.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Needs no running server, because it only parses a message already received.
        /// </summary>
        public bool UnpackActionMessage(string message, uint messageSize, out string actionType, out string actionPayload)
        {
            bool ret = false;
            // Sizes start at the buffer capacities below and are updated by native code.
            uint dwActionTypeSize = MaxDefaultActionTypeLength;
            uint dwActionPayloadSize = MaxDefaultActionPayloadLength;
            actionType = "";
            actionPayload = "";

            try
            {
                // ActionType and ActionPayload have no size limitation, so need to specify upper limit.
                StringBuilder actionTypeStringBuilder = new StringBuilder((int)MaxDefaultActionTypeLength);
                StringBuilder actionPayloadStringBuilder = new StringBuilder((int)MaxDefaultActionPayloadLength);

                ret = UnpackActionPayload(message, (int)messageSize, ref dwActionTypeSize, actionTypeStringBuilder, ref dwActionPayloadSize, actionPayloadStringBuilder);
                if (ret)
                {
                    actionType = actionTypeStringBuilder.ToString();
                    actionPayload = actionPayloadStringBuilder.ToString();
                }
                else
                {
                    uint err = GetLastError();
                    // Unlike ReceiveMessage, every unpack failure code is logged, including
                    // timeout and invalid parameter.
                    _logger.Log(LogLevel.Warning, $"WindowsRpcServer failed to unpack action message. error: {err}");
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Warning, "WindowsRpcServer failed to unpack action message: " + e.Message);
                ret = false;
            }

            return ret;
        }
    }
}
