/*
 * Declares getting an action string by name and version, and a call that takes an AVProduct with
 * such an action.
 */
namespace SoftwareInventoryLib
{
    public interface IAvDetailedInfo
    {
        string GetActionFromXml(string name, string version);
        void VirusDefDateAndFile(AVProduct product, string action);
    }
}
