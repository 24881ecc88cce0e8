/*
 * Declares access to the current Policy, whose evidence flags PayloadUtils reads, plus a settable
 * shutdown flag, a policy-change check returning AppChangeType, a sleep interval, and skip-folder
 * setup and lookup.
 */
namespace SoftwareInventoryLib
{
    public interface IPolicyConfig
    {
        Policy CurrentPolicy { get; }
        bool ShutdownRequested { get; set; }
        AppChangeType CheckForUpdatedPolicy();
        int ComputeSanitySleep();
        void ConfigSkipFolders();
        bool IsSkipFolder(string scanFolder);
    }
}
