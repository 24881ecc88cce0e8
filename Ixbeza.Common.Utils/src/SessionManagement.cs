/*
 * Lists and describes Windows Terminal Services sessions on the local machine through P/Invoke to
 * wtsapi32, and maps account names to SIDs. EnumerateSessions walks the array from
 * WTSEnumerateSessions, queries each session's extended information and remote flag, and copies
 * them into SessionInfo objects. GetSessionFromId does the same for one known id, and
 * GetActiveConsoleSession picks the first active entry from the enumeration. A zero server handle
 * addresses the local server throughout. Buffers the API returns are released with WTSFreeMemory
 * once their fields are copied out. Per-session failures are logged at debug level rather than
 * thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Collections.Generic;

namespace Ixbeza.Common
{
	public class SessionManagement : ISessionManagement
    {
        private readonly ILogService _logger;

        /// <summary>
        /// Compared against SessionFlags to decide IsUnlocked; on the Windows 6.1 branch below, the
        /// comparison uses the other constant instead.
        /// </summary>
        private const int WTS_SESSIONSTATE_LOCK = 0;
        private const int WTS_SESSIONSTATE_UNLOCK = 1;

        /// <summary>
        /// Returns nonzero on success; Reserved is passed as 0 and Version as 1.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern Int32 WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version, ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        /// <summary>
        /// Sequential layout matching the native entry. Marshal.SizeOf of this type is the stride
        /// used to step through the returned array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        };

        /// <summary>
        /// With no CharSet set, the ANSI form is bound, which is why string results are read with
        /// PtrToStringAnsi and ASCII decoding.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern int WTSQuerySessionInformation(IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] uint SessionId,
            [MarshalAs(UnmanagedType.U4)] WTS_INFO_CLASS WTSInfoClass,
            out IntPtr ppBuffer,
            [MarshalAs(UnmanagedType.U4)] out uint pBytesReturned);

        /// <summary>
        /// Values are passed to the API by position, so the order must not change. For example,
        /// WTSSessionInfoEx is 25 and WTSIsRemoteSession is 29.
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
            WTSIsRemoteSession
        }

        /// <summary>
        /// Level precedes the level-1 data, which is read straight out of the buffer returned for
        /// WTSSessionInfoEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTSINFOEX
        {
            public uint Level;
            public uint Reserved;
            public WTSINFOEX_LEVEL Data;
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct WTSINFOEX_LEVEL
        {
            public WTSINFOEX_LEVEL1 WTSInfoExLevel1;
        };

        /// <summary>
        /// The fixed array sizes set the offsets of every later field, so changing a length
        /// constant shifts LogonTime and the other times. The name getters decode as ASCII and keep
        /// trailing NULs, which callers trim. The time fields are copied into SessionInfo
        /// unconverted.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTSINFOEX_LEVEL1
        {
            public const int WINSTATIONNAME_LENGTH = 32;
            public const int DOMAINNAME_LENGTH = 17;
            public const int USERNAME_LENGTH = 20;

            public uint SessionId;
            public WTS_CONNECTSTATE_CLASS SessionState;
            public Int32 SessionFlags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WINSTATIONNAME_LENGTH)]
            public byte[] WinStationNameRaw;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = USERNAME_LENGTH)]
            public byte[] UserNameRaw;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOMAINNAME_LENGTH)]
            public byte[] DomainNameRaw;
            public ulong LogonTime;
            public ulong ConnectTime;
            public ulong DisconnectTime;
            public ulong LastInputTime;
            public ulong CurrentTime;

            public string WinStationName { get { return ASCIIEncoding.ASCII.GetString(WinStationNameRaw); } }
            public string UserName { get { return ASCIIEncoding.ASCII.GetString(UserNameRaw); } }
            public string DomainName { get { return ASCIIEncoding.ASCII.GetString(DomainNameRaw); } }
        };

        private enum WTS_TYPE_CLASS
        {
            WTSTypeProcessInfoLevel0,
            WTSTypeProcessInfoLevel1,
            WTSTypeSessionInfoLevel1
        }
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemoryEx(WTS_TYPE_CLASS WTSTypeClass, IntPtr pMemory, uint NumberOfEntries);

        [DllImport("Kernel32.dll", SetLastError = true)]
        [return: MarshalAs( UnmanagedType.U4)]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("Wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pointer);

        public SessionManagement(ILogService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns an empty list, without logging, when enumeration itself fails. Sessions whose
        /// extended query fails or throws are left out.
        /// </summary>
        public IEnumerable<SessionInfo> EnumerateSessions()
        {
            var sessions = new List<SessionInfo>();
            var hServer = IntPtr.Zero;
            var pSessions = IntPtr.Zero;
            var sessionCount = 0;

            if (WTSEnumerateSessions(hServer, 0, 1, ref pSessions, ref sessionCount) > 0)
            {
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                // Addresses are handled as Int64, so adding the stride works in both 32- and
                // 64-bit processes.
                var addr = (Int64)pSessions;
                for (var offset = 0; offset < sessionCount; offset++)
                {
                    try
                    {
                        var currentSession = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(addr), typeof(WTS_SESSION_INFO));
                        // Advancing right after the read keeps later entries aligned even if the
                        // queries below throw.
                        addr += dataSize;

                        IntPtr buffer;
                        uint bytesReturned;
                        if (WTSQuerySessionInformation(hServer, (uint)currentSession.SessionID,
                            WTS_INFO_CLASS.WTSSessionInfoEx, out buffer, out bytesReturned) != 0)
                        {
                            var sessionInfo = (WTSINFOEX)Marshal.PtrToStructure(buffer, typeof(WTSINFOEX));

                            var sInfo = new SessionInfo();
                            sInfo.Id = (uint)currentSession.SessionID;
                            // Normally flag value 1 means unlocked. Under OS version 6.1, 0 is
                            // treated as unlocked instead, so a flag of 0 yields false elsewhere
                            // but true there.
                            sInfo.IsUnlocked = sessionInfo.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_UNLOCK;
                            //----------------------------
                            //Windows 7 - bug fix.
                            //---------------------------
                            if ((Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                                (Environment.OSVersion.Version.Major == 6) &&
                                (Environment.OSVersion.Version.Minor == 1))
                            {
                                sInfo.IsUnlocked = sessionInfo.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_LOCK;
                            }
                            //----------------------------
                            sInfo.State = sessionInfo.Data.WTSInfoExLevel1.SessionState;
                            sInfo.TimeLoggedOn = sessionInfo.Data.WTSInfoExLevel1.LogonTime;
                            sInfo.TimeConnected = sessionInfo.Data.WTSInfoExLevel1.ConnectTime;
                            sInfo.TimeDisconnected = sessionInfo.Data.WTSInfoExLevel1.DisconnectTime;
                            sInfo.LastInputTime = sessionInfo.Data.WTSInfoExLevel1.LastInputTime;
                            // Strips NUL padding from the fixed-size fields; a 20-byte user field
                            // holding "user1" followed by 15 NULs becomes "user1".
                            sInfo.WinStationName = sessionInfo.Data.WTSInfoExLevel1.WinStationName.Trim('\0');
                            sInfo.Username = sessionInfo.Data.WTSInfoExLevel1.UserName.Trim('\0');
                            sInfo.Domain = sessionInfo.Data.WTSInfoExLevel1.DomainName.Trim('\0');
                            sInfo.IsRemote = false; // default

                            // Freed before the buffer variable is reused by the next query.
                            WTSFreeMemory(buffer);

                            // For some reason this isn't part of WTS_INFO_CLASS.WTSSessionInfoEx
                            if (WTSQuerySessionInformation(hServer, (uint)currentSession.SessionID,
                                WTS_INFO_CLASS.WTSIsRemoteSession, out buffer, out bytesReturned) != 0)
                            {
                                // Reads the first four bytes as an int; only exactly 1 counts as
                                // remote, and IsRemote stays false if this query fails.
                                int isRemoteVal = Marshal.ReadInt32(buffer);
                                sInfo.IsRemote = (isRemoteVal == 1);
                                WTSFreeMemory(buffer);
                            }

                            sessions.Add(sInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The logged number is the index in the enumeration, not the session id.
                        _logger.Log(LogLevel.LEVEL_DEBUG,
                            "Failed to retrieve info for session {0}: {1}",
                            offset, ex.Message);
                    }
                }


                // The session array is released once, after every entry has been read.
                WTSFreeMemory(pSessions);
            }

            return sessions;
        }

        public string GetUsernameForSession(uint sessionId, bool prependDomainOrWorkgroup)
        {
            IntPtr pUsername;
            uint bytesReturned = 0;

            string username = string.Empty;

            if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, 
                out pUsername, out bytesReturned) != 0 && bytesReturned > 1)
            {
                username = Marshal.PtrToStringAnsi(pUsername);
                WTSFreeMemory(pUsername);

                if (prependDomainOrWorkgroup &&
                    WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSDomainName, 
                    out pUsername, out bytesReturned) != 0 && bytesReturned > 1)
                {
                    username = Marshal.PtrToStringAnsi(pUsername) + "\\" + username;
                    WTSFreeMemory(pUsername);
                }
            }

            return username;
        }

        /// <summary>
        /// Return the sid (as a string) for the specified user
        /// </summary>
        /// <param name="userNameWithDomain">&lt;DOMAIN&gt;\&lt;USERNAME&gt;</param>
        public string GetUserSid(string userNameWithDomain)
        {
            string sid = "";
            string username = "";
            string domain = "";
            try
            {
                // Only the first two backslash-separated parts are used, so "A\B\C" looks up
                // domain A and user B. A null argument throws inside the try block and, like an
                // account that cannot be translated, is logged and yields "".
                string[] parts = userNameWithDomain.Split('\\');
                if (parts.Length < 2)
                {
                    _logger.Log(LogLevel.LEVEL_ERROR, "GetUserSid expects <DOMAIN>\\<USERNAME> formatted usernames");
                    return string.Empty;
                }
                domain = parts[0];
                username = parts[1];
                sid = new NTAccount(domain, username).Translate(typeof(SecurityIdentifier)).ToString();
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LEVEL_ERROR, "Failed to retrieve sid for user '{0}': {1}", 
                    userNameWithDomain, ex.Message);
            }
            return sid;
        }

        /// <summary>
        /// Takes the first WTSActive session in enumeration order. Returning 0 when none is found
        /// cannot be told apart from session id 0.
        /// </summary>
        public uint GetActiveConsoleSession()
        {
            foreach (var session in EnumerateSessions())
            {
                if (session.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    return session.Id;
                }
            }
            return 0;
        }

        /// <summary>
        /// Always returns an object with Id set. If reading fails, the exception is logged and the
        /// object keeps only the fields assigned before the failure.
        /// </summary>
        public SessionInfo GetSessionFromId(uint sessionId)
        {
            var hServer = IntPtr.Zero;
            IntPtr pMemory;
            uint bytesReturned;
            var session_info = new SessionInfo();
            session_info.Id = sessionId;
            try
            {
                WTSQuerySessionInformation(hServer, sessionId, WTS_INFO_CLASS.WTSSessionInfoEx,
                    out pMemory, out bytesReturned);
                var sessionInfo = (WTSINFOEX)Marshal.PtrToStructure(pMemory, typeof(WTSINFOEX));

                 
                session_info.IsUnlocked = sessionInfo.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_UNLOCK;
                //----------------------------
                //Windows 7 - bug fix.
                //---------------------------
                if ((Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                    (Environment.OSVersion.Version.Major == 6) &&
                    (Environment.OSVersion.Version.Minor == 1))
                {
                    session_info.IsUnlocked = sessionInfo.Data.WTSInfoExLevel1.SessionFlags == WTS_SESSIONSTATE_LOCK;
                }
                //----------------------------
                session_info.State = sessionInfo.Data.WTSInfoExLevel1.SessionState;
                session_info.TimeLoggedOn = sessionInfo.Data.WTSInfoExLevel1.LogonTime;
                session_info.TimeConnected = sessionInfo.Data.WTSInfoExLevel1.ConnectTime;
                session_info.TimeDisconnected = sessionInfo.Data.WTSInfoExLevel1.DisconnectTime;
                session_info.LastInputTime = sessionInfo.Data.WTSInfoExLevel1.LastInputTime;
                session_info.WinStationName = sessionInfo.Data.WTSInfoExLevel1.WinStationName.Trim('\0');
                session_info.Username = sessionInfo.Data.WTSInfoExLevel1.UserName.Trim('\0');
                session_info.Domain = sessionInfo.Data.WTSInfoExLevel1.DomainName.Trim('\0');
                session_info.IsRemote = false; // default

                WTSFreeMemory(pMemory);

                // For some reason this isn't part of WTS_INFO_CLASS.WTSSessionInfoEx
                if (WTSQuerySessionInformation(hServer, sessionId,
                    WTS_INFO_CLASS.WTSIsRemoteSession, out pMemory, out bytesReturned) != 0)
                {
                    int isRemoteVal = Marshal.ReadInt32(pMemory);
                    session_info.IsRemote = (isRemoteVal == 1);
                    WTSFreeMemory(pMemory);
                }
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.LEVEL_DEBUG,
                    "Failed to retrieve info for session {0}: {1}",
                    sessionId, ex.Message);
            }

            return session_info;
        }
    }
}
