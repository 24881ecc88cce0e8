/*
 * Implements IRpcServer without any behavior: each method either does nothing or reports failure,
 * so callers see a server that never runs, never receives messages and cannot start.
 */
using Ixbeza.Common;

namespace pluggableshared
{
    public class MacRpcServer : IRpcServer
    {
        private ILogService _logger;

        public MacRpcServer(ILogService logger)
        {
            _logger = logger;
        }

        public bool IsRunning()
        {
            return false;
        }

        public bool ReceiveMessage(out int messageId, out string lpszClientId, out string lpszComponent, out string lpszPayload, out uint payloadSize)
        {
            // C# requires out parameters to be assigned before returning. Callers must check the
            // false return value before using these values.
            lpszClientId = "";
            lpszComponent = "";
            lpszPayload = "";
            payloadSize = 0;
            messageId = 0;
            return false;
        }

        public bool SendStatusMessage(string lpcszClientId, StatusCode statusCode, int errorCode, string errorMessage)
        {
            return false;
        }

        public MessageBrokerReturnValue StartRpcServer(string componentId, int timeoutMs, AccessLevel accessLevel, bool requireEncryption)
        {
            // Start always fails, which matches IsRunning always returning false.
            return MessageBrokerReturnValue.Error;
        }

        public void StopRpcServer()
        {
        }

        public bool UnpackActionMessage(string message, uint messageSize, out string actionType, out string actionPayload)
        {
            actionType = "";
            actionPayload = "";
            return false;
        }
    }
}
