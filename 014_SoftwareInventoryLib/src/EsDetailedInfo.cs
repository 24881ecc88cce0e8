using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Detects encryption products from WMI, processes, services and devices. Belongs to the
    /// antivirus/encryption detection; until that work fills it, it throws.
    /// </summary>
    public class EsDetailedInfo : IEsDetailedInfo
    {
        public ScanTypes ScanType { get; set; }

        public void ProcessAllWmiDrivers(List<EsProduct> products, bool f64Bit, bool tcgSupport, ServiceController[] controllersService, ServiceController[] controllersDevice)
        {
            throw new NotImplementedException();
        }

        public void ProcessAllProcesses(List<EsProduct> products, bool tcgSupport, ServiceController[] controllersDevice)
        {
            throw new NotImplementedException();
        }

        public void ProcessAllServicesDevices(List<EsProduct> products, bool f64Bit, bool tcgSupport, ServiceController[] controllersService, ServiceController[] controllersDevice)
        {
            throw new NotImplementedException();
        }
    }
}
