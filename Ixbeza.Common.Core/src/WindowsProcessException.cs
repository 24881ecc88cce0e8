using System;

namespace Ixbeza.Common
{
    /// <summary>
    ///     Exception for exceptions thrown by Windows
    /// </summary>
    public class WindowsProcessException : Exception
    {
        /// <summary>
        ///     Exception for Windows exceptions
        /// </summary>
        /// <param name="message">Message to return upstream to the user</param>
        /// <param name="errorCode">Error code from Windows</param>
        public WindowsProcessException(string message, int errorCode)
            : base(message) => ErrorCode = errorCode;

        /// <summary>
        ///     The Windows error code
        /// </summary>
        public int ErrorCode { get; }
    }
}
