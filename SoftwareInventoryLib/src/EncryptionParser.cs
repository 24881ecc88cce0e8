/*
 * Builds a list of EsProduct by running three passes of the injected IEsDetailedInfo over one
 * shared list: WMI drivers, then processes, then services and devices. TCG support and the service
 * and device controller arrays are fetched once and handed to every pass. The list is then
 * deduplicated by name and version. Each remaining product receives the values from GetHDDModel,
 * GetHDDFirmware and GetHDDSerialNumber.
 */
using Ixbeza.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace SoftwareInventoryLib
{
    public class EncryptionParser : IEncryptionParser
    {
        private readonly ILogService _logger;
        private readonly IEsDetailedInfo _esDetailedInfo;
        private readonly IWin32Utils _win32Utils;
        private readonly ITCGImplementation _tCGImplementation;

        public EncryptionParser(ILogService logger, IEsDetailedInfo esDetailedInfo, IWin32Utils win32Utils, ITCGImplementation tCGImplementation)
        {
            _logger = logger;
            _esDetailedInfo = esDetailedInfo;
            _win32Utils = win32Utils;
            _tCGImplementation = tCGImplementation;
        }

        /// <summary>
        /// ScanType is set on the shared IEsDetailedInfo before any pass runs, so every pass sees
        /// it. Only the WMI pass can make this method throw; failures in the later two passes are
        /// logged, and the products gathered so far are still returned.
        /// </summary>
        public List<EsProduct> GetAllEncryptionProduct(bool f64Bit, ScanTypes scanType)
        {
            _esDetailedInfo.ScanType = scanType;
            List<EsProduct> myReturn = new List<EsProduct>();
            bool bTCGSupport = _tCGImplementation.GetTCGSupport();

            // Get service and device controllers (which is slows)
            ServiceController[] controllersService = GetServiceControllers("service");
            // Both arrays are read once, before the retry loop, and reused by every attempt and
            // pass.
            ServiceController[] controllersDevice = GetServiceControllers("device");
            var retryCount = 0;
            var maxRetries = 2;
            // The WMI pass gets at most two attempts. retryCount is 1 on the first and 2 on the
            // second, where throw rethrows the original exception with its stack. The same list is
            // passed to each attempt, so entries added before a failure stay in it; the Distinct
            // below drops any that repeat a Name and Ver.
            while (retryCount < maxRetries)
            {
                retryCount++;
                try
                {
                    _logger.Log(LogLevel.Trace, string.Format("GetAllEncryptionProduct - Begin - {0}", f64Bit));
                    _esDetailedInfo.ProcessAllWmiDrivers(myReturn, f64Bit, bTCGSupport, controllersService, controllersDevice);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, string.Format("{0}: Exception: {1} retryCount: {2}", MethodBase.GetCurrentMethod().Name, ex, retryCount));
                    if (ex.InnerException != null) { _logger.Log(LogLevel.Error, string.Format("{0}: Inner-Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.InnerException)); }
                    if (retryCount >= maxRetries)
                    {
                        throw;
                    }
                }
            }

            try
            {
                _logger.Log(LogLevel.Trace, "GetAllEncryptionProduct: Start processing processes");
                _esDetailedInfo.ProcessAllProcesses(myReturn, bTCGSupport, controllersDevice);

                _logger.Log(LogLevel.Trace, "GetAllEncryptionProduct: Start processing services and devices");
                _esDetailedInfo.ProcessAllServicesDevices(myReturn, f64Bit, bTCGSupport, controllersService, controllersDevice);
            }
            catch (System.Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("{0}: Exception with flag {1}: {2}", MethodBase.GetCurrentMethod().Name, f64Bit, e.Message));
                if (e.InnerException != null) { _logger.Log(LogLevel.Error, string.Format("{0}: Inner-Exception: {1}", MethodBase.GetCurrentMethod().Name, e.InnerException)); }
            }

            // Distinct keeps the first product for each Name and Ver pair, compared ignoring case,
            // and preserves list order.
            myReturn = myReturn.Distinct(new ProductComparer()).ToList<EsProduct>();

            // The disk values are read once, even when the list is empty, and copied onto every
            // product, so all products carry the same values.
            var HDDModel = _win32Utils.GetHDDModel();
            var HDDFirmware = _win32Utils.GetHDDFirmware();
            var HDDSerialNumber = _win32Utils.GetHDDSerialNumber();

            foreach (var product in myReturn)
            {
                product.HDDSerialNumber = HDDSerialNumber;
                product.HDDFirmware = HDDFirmware;
                product.HDDDescription = HDDModel;
            }

            return myReturn;
        }

        /// <summary>
        /// Returns all services for "service", all device drivers for "device", and null for any
        /// other text.
        /// </summary>
        public ServiceController[] GetServiceControllers(string type)
        {
            ServiceController[] myReturn = null;
            if (type == "service") { myReturn = ServiceController.GetServices(); }
            else if (type == "device") { myReturn = ServiceController.GetDevices(); }
            return myReturn;
        }
    }
}
