using System;
using System.Runtime.InteropServices;

namespace pluggableshared
{
    /// <summary>
    /// We define wrapper type to use later to free strings allocated by C++ part of a code
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MyStrStruct
    {
        /// <summary>
        /// Marshalled as an ANSI C string pointer so native code can hand back strings that are
        /// freed on the managed side.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string buffer;
    }

    public interface IRpcServer
    {
        /// <summary>
        /// Start named pipe rpc server.
        /// </summary>
        /// <param name="componentId">Unique component id used to create the pipe name.</param>
        /// <param name="timeoutMs">Duration to wait for a connection before returning.</param>
        /// <param name="accessLevel">To control who can access the channel.</param>
        /// <param name="requireEncryption">Whether to use encryption or not when the connection is made.</param>
        MessageBrokerReturnValue StartRpcServer(string componentId, int timeoutMs, AccessLevel accessLevel, bool requireEncryption);
        /// <summary>
        /// Returns true if successfully tell if server is running regardless whether it has been started
        /// or not (i.e. it will do its best to check if the underlying OS type being used
        /// supports it)
        /// </summary>
        bool IsRunning();
        /// <summary>
        /// Call after a successful StartRpcServer to close the pipe.
        /// </summary>
        void StopRpcServer();
        /// <summary>
        /// Blocks until a message arrives or reception fails; the out values are valid only when it
        /// returns true.
        /// </summary>
        bool ReceiveMessage(out int messageId, out string lpszClientId, out string lpszComponent,
            out string lpszPayload, out UInt32 payloadSize);
        /// <summary>
        /// lpcszClientId must match a client id received earlier so the reply reaches that client.
        /// </summary>
        bool SendStatusMessage(string lpcszClientId, StatusCode statusCode, int errorCode, string errorMessage);
        /// <summary>
        /// Splits an action message into its type and payload; returns false when it cannot be
        /// parsed.
        /// </summary>
        bool UnpackActionMessage(string message, UInt32 messageSize, out string actionType, out string actionPayload);
    }
}
