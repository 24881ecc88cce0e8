using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Ixbeza.Common.Interfaces;

namespace Ixbeza.Common;

/// <summary>
///     Queries the Remote Desktop Services sessions of the local machine.
/// </summary>
public class SessionManagement : ISessionManagement
{
    private readonly ILogService _logger;

    public SessionManagement(ILogService logger) => _logger = logger;

    private const int WTS_SESSIONSTATE_LOCK = 0;
    private const int WTS_SESSIONSTATE_UNLOCK = 1;

    /// <summary>
    ///     Enumerates the sessions.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">EnumerateSessions is only supported on Windows platforms</exception>
    public IEnumerable<SessionInfo> EnumerateSessions()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) throw new PlatformNotSupportedException("EnumerateSessions is only supported on Windows platforms");

        var sessionAttributes = new List<SessionInfo>();

        var hostHandle = IntPtr.Zero;
        var ppSessionInfo = IntPtr.Zero;
        var count = 0;

        // Passing IntPtr.Zero as the server handle queries the local machine; Reserved must be 0
        // and Version 1. A result of 0 means failure, and then an empty list is returned.
        var res = WTSEnumerateSessions(hostHandle, 0, 1, ref ppSessionInfo, ref count);

        if (res > 0)
        {
            // Entries of the returned array sit back to back, so each one is read at the base
            // address plus its index times this size.
            var dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            // A long is used for the pointer arithmetic because IntPtr has no addition in this
            // language level; the address is cast back per element.
            var pItemAddr = (long)ppSessionInfo;
            for (var i = 0; i < count; i++)
            {
                // A failure on one session is logged and the loop moves on, so one bad entry does
                // not drop the rest of the list.
                try
                {
                    var currentSession = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)pItemAddr, typeof(WTS_SESSION_INFO));
                    // The address is advanced straight after the read and before any query that
                    // could throw, so a failing session never shifts the next read.
                    pItemAddr += dataSize;

                    IntPtr pBuffer;
                    uint bytesReturned;

                    // A session whose extended info cannot be read is skipped silently and left
                    // out of the result, not added half filled.
                    if (0 != WTSQuerySessionInformation(hostHandle, (uint)currentSession.SessionID, WTS_INFO_CLASS.WTSSessionInfoEx, out pBuffer,
                            out bytesReturned))
                    {
                        var sessionData = (WTSINFOEX)Marshal.PtrToStructure(pBuffer, typeof(WTSINFOEX));

                        var info = new SessionInfo
                        {
                            Id = (uint)currentSession.SessionID,
                            IsUnlocked = sessionData.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_UNLOCK
                        }; // between vista and 7, it was reversed

                        // On version 6.1 the flag meaning is inverted, so the value is flipped;
                        // other versions keep the raw reading.
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 6 &&
                            Environment.OSVersion.Version.Minor == 1)
                            info.IsUnlocked = sessionData.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_LOCK;

                        info.State = sessionData.Data.WTSInfoExLevel1.SessionState;
                        info.TimeLoggedOn = sessionData.Data.WTSInfoExLevel1.LogonTime;
                        info.TimeConnected = sessionData.Data.WTSInfoExLevel1.ConnectTime;
                        info.TimeDisconnected = sessionData.Data.WTSInfoExLevel1.DisconnectTime;
                        info.LastInputTime = sessionData.Data.WTSInfoExLevel1.LastInputTime;

                        // The raw fixed-size fields are padded with NUL bytes, which are trimmed
                        // off so callers get just the name.
                        info.WinStationName = sessionData.Data.WTSInfoExLevel1.WinStationName.Trim('\0');
                        info.Username = sessionData.Data.WTSInfoExLevel1.UserName.Trim('\0');
                        info.Domain = sessionData.Data.WTSInfoExLevel1.DomainName.Trim('\0');

                        // The default is false, so a failing remote-session query reports the
                        // session as local.
                        info.IsRemote = false;
                        // The buffer is freed before pBuffer is reused by the next query; doing it
                        // later would leak this first allocation.
                        WTSFreeMemory(pBuffer);

                        if (0 != WTSQuerySessionInformation(hostHandle, (uint)currentSession.SessionID, WTS_INFO_CLASS.WTSIsRemoteSession,
                                out pBuffer, out bytesReturned))
                        {
                            // The WTSIsRemoteSession buffer holds a 32-bit value, and only exactly
                            // 1 counts as remote.
                            var isRemote = Marshal.ReadInt32(pBuffer);
                            info.IsRemote = isRemote == 1;
                            WTSFreeMemory(pBuffer);
                        }

                        sessionAttributes.Add(info);
                    }
                }
                catch (Exception ex)
                {
                    // The logged number is the loop index, not the session id.
                    _logger.Log(LogLevel.Error, "Failed to retrieve info for session {0}: {1}", i, ex.Message);
                }
            }

            // The session array is freed only after the whole loop, because every element is read
            // from it.
            WTSFreeMemory(ppSessionInfo);
        }

        return sessionAttributes;
    }

    /// <summary>
    ///     Gets the username for session.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <param name="prependDomainOrWorkgroup">if set to <c>true</c> [prepend domain or workgroup].</param>
    /// <returns>The name of the user associated with this session. If no user, this will be an empty string.</returns>
    public string GetUsernameForSession(uint sessionId, bool prependDomainOrWorkgroup)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new PlatformNotSupportedException("GetUsernameForSession is only supported on Windows platforms");

        IntPtr buffer;
        uint strLen;
        var username = string.Empty;
        // strLen counts the terminating NUL, so a length of 1 or less means an empty name and
        // leaves the result as an empty string.
        if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out buffer, out strLen) != 0 && strLen > 1)
        {
            // The ANSI-named import is read as an ANSI string.
            username = Marshal.PtrToStringAnsi(buffer);
            WTSFreeMemory(buffer);
            // The domain is only added when a user name was found. If the domain query fails, the
            // bare user name is returned.
            if (prependDomainOrWorkgroup)
                if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSDomainName, out buffer, out strLen) != 0 && strLen > 1)
                {
                    username = Marshal.PtrToStringAnsi(buffer) + "\\" + username;
                    WTSFreeMemory(buffer);
                }
        }

        return username;
    }

    /// <summary>
    ///     Gets the active console session.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">GetActiveConsoleSession is only supported on Windows platforms</exception>
    public uint GetActiveConsoleSession()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new PlatformNotSupportedException("GetActiveConsoleSession is only supported on Windows platforms");

        // The first session in enumeration order whose state is WTSActive wins. 0 is returned when
        // none is active or the list is empty.
        var sessions = EnumerateSessions();
        foreach (var session in sessions)
            if (session.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                return session.Id;

        return 0;
    }

    /// <summary>
    ///     Gets the session from an id.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <exception cref="PlatformNotSupportedException">GetSessionFromId is only supported on Windows platforms</exception>
    public SessionInfo GetSessionFromId(uint sessionId)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) throw new PlatformNotSupportedException("GetSessionFromId is only supported on Windows platforms");

        var hostHandle = IntPtr.Zero;
        IntPtr pBuffer;
        uint bytesReturned;
        var info = new SessionInfo
        {
            Id = sessionId
        };
        try
        {
            // The result code is not checked before pBuffer is dereferenced. Any exception is
            // caught below, and the info is then returned holding only Id.
            var res = WTSQuerySessionInformation(hostHandle, sessionId, WTS_INFO_CLASS.WTSSessionInfoEx, out pBuffer, out bytesReturned);

            // The unlock flag and all time and name fields below follow the same rules as in
            // EnumerateSessions.
            var sessionData = (WTSINFOEX)Marshal.PtrToStructure(pBuffer, typeof(WTSINFOEX));

            info.IsUnlocked = sessionData.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_UNLOCK; // between vista and 7, it was reversed

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1)
                info.IsUnlocked = sessionData.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_LOCK;

            info.State = sessionData.Data.WTSInfoExLevel1.SessionState;
            info.TimeLoggedOn = sessionData.Data.WTSInfoExLevel1.LogonTime;
            info.TimeConnected = sessionData.Data.WTSInfoExLevel1.ConnectTime;
            info.TimeDisconnected = sessionData.Data.WTSInfoExLevel1.DisconnectTime;
            info.LastInputTime = sessionData.Data.WTSInfoExLevel1.LastInputTime;

            info.WinStationName = sessionData.Data.WTSInfoExLevel1.WinStationName.Trim('\0');
            info.Username = sessionData.Data.WTSInfoExLevel1.UserName.Trim('\0');
            info.Domain = sessionData.Data.WTSInfoExLevel1.DomainName.Trim('\0');

            info.IsRemote = false;
            WTSFreeMemory(pBuffer);

            // IsRemote stays false unless this query succeeds.
            res = WTSQuerySessionInformation(hostHandle, sessionId, WTS_INFO_CLASS.WTSIsRemoteSession, out pBuffer, out bytesReturned);
            if (res != 0)
            {
                var isRemote = Marshal.ReadInt32(pBuffer);
                info.IsRemote = isRemote == 1;
                WTSFreeMemory(pBuffer);
            }
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, "Failed to retrieve info for session {0}: {1}", sessionId, ex.Message);
        }

        return info;
    }

    #region From WtsApi32.h  

    /// <summary>
    ///     This structure contains extended client session information and replaces the WINSTATIONINFOW structure (ANSI
    ///     version WINSTATIONINFOA). This structure is used when the WTSQuerySessionInformation function requests the
    ///     WTSSessionInfoEx information class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOEX_LEVEL1
    {
        /// <summary>
        ///     The length, in bytes, of the WinStationName member.
        /// </summary>
        public const int WINSTATIONNAME_LENGTH = 32;

        /// <summary>
        ///     The length, in bytes, of the DomainName member.
        /// </summary>
        public const int DOMAINNAME_LENGTH = 17;

        /// <summary>
        ///     The length, in bytes, of the UserName member.
        /// </summary>
        public const int USERNAME_LENGTH = 20;

        /// <summary>
        ///     A Remote Desktop Services session identifier.
        /// </summary>
        public uint SessionId;

        /// <summary>
        ///     A <see cref="WTS_CONNECTSTATE_CLASS" /> structure that contains the connection state of a Remote Desktop Services
        ///     session.
        /// </summary>
        public WTS_CONNECTSTATE_CLASS SessionState;

        /// <summary>
        ///     Can contain one of the following values: WTS_SESSIONSTATE_LOCK WTS_SESSIONSTATE_UNLOCK
        /// </summary>
        public int SessionFlags;

        /// <summary>
        ///     Name of the Remote Desktop Services session, or an empty string. This member is 32 bytes in length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = WINSTATIONNAME_LENGTH)]
        public byte[] WinStationNameRaw;

        /// <summary>
        ///     User name of the session, or an empty string if no user is logged on to the session. This member is 20 bytes in
        ///     length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = USERNAME_LENGTH)]
        public byte[] UserNameRaw;

        /// <summary>
        ///     Domain name of the session's user, or an empty string if no user is logged on the session. This member is 17 bytes
        ///     in length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOMAINNAME_LENGTH)]
        public byte[] DomainNameRaw;

        /// <summary>
        ///     The time the user logged on, in UTC time.
        /// </summary>
        public ulong LogonTime;

        /// <summary>
        ///     The time the session connection was established, in UTC time.
        /// </summary>
        public ulong ConnectTime;

        /// <summary>
        ///     The time the session was disconnected, in UTC time.
        /// </summary>
        public ulong DisconnectTime;

        /// <summary>
        ///     The time that the last input was received by the Remote Desktop Services session.
        /// </summary>
        public ulong LastInputTime;

        /// <summary>
        ///     The current time on the Remote Desktop server, in UTC time.
        /// </summary>
        public ulong CurrentTime;

        /// <summary>
        ///     Gets the name of the win station.
        /// </summary>
        /// <value>
        ///     The name of the win station.
        /// </value>
        public string WinStationName => Encoding.ASCII.GetString(WinStationNameRaw);

        /// <summary>
        ///     Gets the name of the user.
        /// </summary>
        /// <value>
        ///     The name of the user.
        /// </value>
        public string UserName => Encoding.ASCII.GetString(UserNameRaw);

        /// <summary>
        /// The three name fields are decoded as ASCII bytes and keep their trailing NUL padding
        /// until trimmed by the callers.
        /// </summary>
        public string DomainName => Encoding.ASCII.GetString(DomainNameRaw);
    }

    /// <summary>
    ///     Contains information about the current state of a Remote Desktop Services session. It is used with the
    ///     WTSQuerySessionInformation function to retrieve information about a session when the WTSSessionInfoEx value is
    ///     specified in the WTS_INFO_CLASS enumeration type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTSINFOEX
    {
        /// <summary>
        ///     The version of this data structure.
        /// </summary>
        public uint Level;

        /// <summary>
        /// This padding keeps Data at the offset the native layout expects.
        /// </summary>
        public uint Reserved;

        /// <summary>
        ///     An array of sixteen elements in length. For this version of the data structure, the first element contains session
        ///     information. The remaining fifteen elements are reserved for future use.
        /// </summary>
        public WTSINFOEX_LEVEL Data;
    }

    /// <summary>
    /// Only the first level is mapped, which is enough to read level-1 data through a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTSINFOEX_LEVEL
    {
        /// <summary>
        ///     Contains extended client session information.
        /// </summary>
        public WTSINFOEX_LEVEL1 WTSInfoExLevel1;
    }

    /// <summary>
    /// The members are implicitly numbered from 0 and must keep the native order, because the
    /// numeric value is passed to the API as the info class.
    /// </summary>
    private enum WTS_INFO_CLASS
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
        WTSIdleTime,
        WTSLogonTime,
        WTSIncomingBytes,
        WTSOutgoingBytes,
        WTSIncomingFrames,
        WTSOutgoingFrames,
        WTSClientInfo,
        WTSSessionInfo,
        WTSSessionInfoEx,
        WTSConfigInfo,
        WTSValidationInfo,
        WTSSessionAddressV4,
        WTSIsRemoteSession,
    }

    /// <summary>
    /// Sequential layout by default. The field order must match the native struct, since the array
    /// stride is taken from Marshal.SizeOf.
    /// </summary>
    private struct WTS_SESSION_INFO
    {
        public int SessionID;

        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;

        public WTS_CONNECTSTATE_CLASS State;
    }

    private enum WTS_TYPE_CLASS
    {
        WTSTypeProcessInfoLevel0,
        WTSTypeProcessInfoLevel1,
        WTSTypeSessionInfoLevel1
    }
    #endregion

    #region External calls
    [DllImport("wtsapi32.dll")]
    static extern Int32 WTSEnumerateSessions(
        IntPtr hServer,
        [MarshalAs(UnmanagedType.U4)] int Reserved,
        [MarshalAs(UnmanagedType.U4)] int Version,
        ref IntPtr ppSessionInfo,
        [MarshalAs(UnmanagedType.U4)] ref int pCount);

    [DllImport("wtsapi32.dll")]
    static extern Int32 WTSQuerySessionInformation(
        IntPtr hServer,
        [MarshalAs(UnmanagedType.U4)] uint SessionId,
        [MarshalAs(UnmanagedType.U4)] WTS_INFO_CLASS WTSInfoClass,
        out IntPtr ppBuffer,
        [MarshalAs(UnmanagedType.U4)] out uint pBytesReturned);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemoryEx(WTS_TYPE_CLASS WTSTypeClass, IntPtr pMemory, uint NumberOfEntries);

    /// <summary>
    /// WTSGetActiveConsoleSessionId is exported by kernel32, not wtsapi32.
    /// </summary>
    [DllImport("Kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Every buffer returned by the two queries above must be released here exactly once.
    /// </summary>
    [DllImport("Wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr pointer);
    #endregion
}
