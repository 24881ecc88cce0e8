/*
 * Declares a Windows Store manifest evidence type holding just a private path property.
 */
using System.Collections.Concurrent;

namespace SoftwareInventoryLib
{
    public class WindowsStoreManifestEvidence
    {
        private string ManifestPath { get; set; }

        public WindowsStoreManifestEvidence()
        {

        }
    }
}
