using System;
using System.Linq;
using Ixbeza.Common;

namespace CtesUsgSvc
{
    /// <summary>
    /// Per-user settings of Windows, found through the user's SID.
    /// </summary>
    public class UserSidHelpers : IUserSidHelpers
    {
        const string GroupPolicyStatePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State";

        readonly IRegistryUtils _regUtils;
        readonly ISessionManagement _sessionManagement;

        public UserSidHelpers(IRegistryUtils regUtils, ISessionManagement sessionManagement)
        {
            _regUtils = regUtils;
            _sessionManagement = sessionManagement;
        }

        /// <summary>
        /// The OU parts of the distinguished name that Group Policy last applied for the user, e.g.
        /// "OU=Sales,OU=Staff" for CN=alice,OU=Sales,OU=Staff,DC=corp,DC=example. Empty for a local
        /// user.
        /// </summary>
        public string GetOrganizationalUnits(string userNameWithDomain)
        {
            var sid = GetUserSid(userNameWithDomain);
            if (sid == string.Empty)
            {
                return string.Empty;
            }

            var distinguishedName = _regUtils.GetRegistryValueHKLM64(GroupPolicyStatePath + "\\" + sid, "Distinguished-Name");
            return string.Join(",", distinguishedName.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("OU=", StringComparison.OrdinalIgnoreCase)));
        }

        public string GetOrganizationalUnits(uint sessionId)
        {
            return GetOrganizationalUnits(_sessionManagement.GetUsernameForSession(sessionId, true));
        }

        /// <summary>
        /// The screen saver of the user at the console; empty when none is set.
        /// </summary>
        public string GetScreenSaverPath()
        {
            var sid = GetUserSid(_sessionManagement.GetUsernameForSession(_sessionManagement.GetActiveConsoleSession(), true));
            if (sid == string.Empty)
            {
                return string.Empty;
            }

            return _regUtils.GetRegistryValueHKUString(sid, @"Control Panel\Desktop", "SCRNSAVE.EXE");
        }

        string GetUserSid(string userNameWithDomain)
        {
            var sessionManagement = _sessionManagement as SessionManagement;
            return sessionManagement != null ? sessionManagement.GetUserSid(userNameWithDomain) : string.Empty;
        }
    }
}
