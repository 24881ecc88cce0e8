/*
 * Contract exposing the current Policy and a check for an updated one.
 */
namespace CtesDurSvc
{
    public interface IPolicyConfig
    {
        Policy CurrentPolicy { get; }
        bool CheckForUpdatedPolicy();
    }
}
