/*
 * Values for a payload's Impersonation setting: none, or the logged-in user.
 */
namespace pluggableshared
{
    public enum ImpersonationLevels
    {
        none,
        loggedinuser
    }
}
