/*
 * Outcome codes passed to IRpcServer.SendStatusMessage, ranging from invalid request to success.
 */
namespace pluggableshared
{
    public enum StatusCode
    {
        InvalidRequest,
        Failure,
        RetryLater,
        Success
    }
}
