/*
 * Describes terminal-services sessions through a connect-state enum, a SessionInfo record for each
 * session, and a contract that enumerates sessions, looks one up by id, finds the active console
 * session and returns a session's user name.
 */
using System.Collections.Generic;

namespace Ixbeza.Common
{
    /// <summary>
    /// No member has an explicit value, so they take 0 through 9 in declaration order, and
    /// reordering them changes their numbers.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    }

    /// <summary>
    /// SessionInfo is a struct, so each returned value is a copy that the caller can change without
    /// affecting any other.
    /// </summary>
    public struct SessionInfo
    {
        public uint Id;
        public bool IsUnlocked;
        public WTS_CONNECTSTATE_CLASS State;
        public ulong TimeLoggedOn;
        public ulong LastInputTime;
        public ulong TimeConnected;
        public ulong TimeDisconnected;
        public string WinStationName;
        public string Username;
        public string Domain;
        public bool IsRemote;
    }

    public interface ISessionManagement
    {
        IEnumerable<SessionInfo> EnumerateSessions();
        string GetUsernameForSession(uint sessionId, bool prependDomainOrWorkgroup);
        uint GetActiveConsoleSession();
        SessionInfo GetSessionFromId(uint sessionId);
    }
}
