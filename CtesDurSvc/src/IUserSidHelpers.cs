/*
 * Contract for finding a user's organizational units and screen saver path.
 */
namespace CtesUsgSvc
{
    public interface IUserSidHelpers
    {
        string GetOrganizationalUnits(string userNameWithDomain);
        string GetOrganizationalUnits(uint sessionId);
        string GetScreenSaverPath();
    }
}
