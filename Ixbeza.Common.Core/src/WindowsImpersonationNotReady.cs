using System;

namespace Ixbeza.Common;

/// <summary>
///     Exception for when Windows impersonation is not ready
/// </summary>
/// <seealso cref="Exception" />
public class WindowsImpersonationNotReady : Exception
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="WindowsImpersonationNotReady" /> class.
    /// </summary>
    /// <param name="message">Message to return upstream to the user</param>
    public WindowsImpersonationNotReady(string message)
        : base(message)
    {
    }
}
