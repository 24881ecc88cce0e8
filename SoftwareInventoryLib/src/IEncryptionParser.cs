/*
 * Declares collecting EsProduct entries for a 64-bit flag and a scan type.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IEncryptionParser
    {
        List<EsProduct> GetAllEncryptionProduct(bool f64Bit, ScanTypes scanType);
    }
}
