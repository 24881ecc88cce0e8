/*
 * Declares three passes over an EsProduct list, one each for WMI drivers, processes, and services
 * with devices. Each pass takes the list, a TCG support flag and device controllers. The driver
 * and service passes also take a 64-bit flag and service controllers. A ScanTypes property can be
 * read and set.
 */
using System.Collections.Generic;
using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    public interface IEsDetailedInfo
    {
        ScanTypes ScanType { get; set; }
        void ProcessAllWmiDrivers(List<EsProduct> products, bool f64Bit, bool tcgSupport, ServiceController[] controllersService, ServiceController[] controllersDevice);
        void ProcessAllProcesses(List<EsProduct> products, bool tcgSupport, ServiceController[] controllersDevice);
        void ProcessAllServicesDevices(List<EsProduct> products, bool f64Bit, bool tcgSupport, ServiceController[] controllersService, ServiceController[] controllersDevice);
    }
}
