namespace pluggableshared
{
    /// <summary>
    /// Used when a messagebroker rpc server is not supported for the given component.
    /// If a component supports a messagebroker it can call the messagebroker api and implement
    /// the imesssage broker.
    ///
    /// If the component doesn't support the messagebroker it will use this instance instead, that way
    /// there are no special case checks throughout.
    /// </summary>
    public class UnsupportedRpcServer : IRpcServer
    {

        private Ixbeza.Common.ILogService _logger;

        public UnsupportedRpcServer(Ixbeza.Common.ILogService logger)
        {
            _logger = logger;
        }

        public bool IsRunning()
        {
            // We are unsupported, we should always have a false status for this
            return false;
        }

        /// <summary>
        /// Outputs are empty strings and zero rather than null, so a caller can read them without
        /// null checks. False means no message arrived.
        /// </summary>
        public bool ReceiveMessage(out int messageId, out string lpszClientId, out string lpszComponent, out string lpszPayload, out uint payloadSize)
        {

            lpszClientId    = "";
            lpszComponent   = "";
            lpszPayload     = "";
            payloadSize     = 0;
            messageId       = 0;

            return false;
        }

        /// <summary>
        /// Always false. Nothing is sent, and callers see the same result as a failed send.
        /// </summary>
        public bool SendStatusMessage(string lpcszClientId, StatusCode statusCode, int errorCode, string errorMessage)
        {
            return false;
        }

        /// <summary>
        /// Supported check should be done outside of this implementation.
        /// It should always return success as the thing using it just
        /// needs the implementation to exist, it will make no changes
        /// however.
        /// </summary>
        public MessageBrokerReturnValue StartRpcServer(string componentId, int timeoutMs, AccessLevel accessLevel, bool requireEncryption)
        {
            return MessageBrokerReturnValue.Success;
        }

        /// <summary>
        /// Nothing was started, so stopping does nothing and can be called any number of times.
        /// </summary>
        public void StopRpcServer()
        {
        }

        /// <summary>
        /// Outputs are empty, never null. False tells the caller no action could be read.
        /// </summary>
        public bool UnpackActionMessage(string message, uint messageSize, out string actionType, out string actionPayload)
        {
            actionType      = "";
            actionPayload   = "";

            return false;
        }
    }
}
