using System;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Whether the disk supports TCG (self-encrypting drives). Belongs to the antivirus/encryption
    /// detection; until that work fills it, it throws.
    /// </summary>
    public class TCGImplementation : ITCGImplementation
    {
        public bool GetTCGSupport()
        {
            throw new NotImplementedException();
        }
    }
}
