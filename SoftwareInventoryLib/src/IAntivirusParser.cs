/*
 * Contract for reading antivirus products from a WMI path and filling in their details.
 */
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    public interface IAntivirusParser
    {
        void AVProductDetails(List<AVProduct> products);
        List<AVProduct> GetAllAntivirus(string wmipath);
    }
}
