/*
 * Maps a detected antivirus product to an action key, then reads that product's definition name
 * and date from the local registry, files and folders. GetActionFromXml scans an embedded table of
 * name fragments and version ranges and returns the key of the first row that fits, or an empty
 * string. VirusDefDateAndFile switches on such a key and gathers the name and date through the
 * injected registry, file-system and timestamp helpers or the private parsers below. It writes
 * them to the product, may also change the product's name or version, and may set InnerErrorCode.
 * Each private helper reads one product-specific file, folder or key and returns empty strings
 * when nothing is found; some swallow their own errors, while others let them reach the single
 * catch in VirusDefDateAndFile. Apart from the five services stored by the constructor, the class
 * keeps no state between calls.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Ixbeza.Common;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Helper class that helps with gathering antivirus information about an endpoint
    /// such as date and version of the definition file
    /// </summary>
    public class AvDetailedInfo : IAvDetailedInfo
    {
        /// <summary>
        /// Receives Error entries for swallowed exceptions, one Info entry for the table row that
        /// matched, one Debug entry for each row that did not match, and Trace entries when
        /// VirusDefDateAndFile starts and in branches that read no local data.
        /// </summary>
        private readonly ILogService _logger;
        /// <summary>
        /// Only IsWow64 is called on this service. Several branches use it to choose between the
        /// native and the x86 Program Files folder, or between the normal and the WOW6432Node
        /// registry path.
        /// </summary>
        private readonly IOperatingSystemUtils _operatingSystemUtils;
        /// <summary>
        /// Only the Windows Defender branch and GetKasperskyDefInfo go through this service for
        /// existence checks and directory listing. The other branches and helpers call System.IO
        /// File and Directory directly.
        /// </summary>
        private readonly IFileSystemUtils _fileSystemUtils;
        /// <summary>
        /// Supplies file and directory timestamps and the string, DWORD-free and Unix-time
        /// conversions to date strings. Throughout this class an empty string returned by
        /// GetTimeStampFromFile or GetTimeStampFromDirectory is read as "no timestamp" and triggers
        /// the next fallback.
        /// </summary>
        private readonly IAvEsUtils _avUtils;
        /// <summary>
        /// Every registry read in this class targets HKLM. The branches treat an empty string
        /// returned from a read as an absent value and move on to their fallback key or file.
        /// </summary>
        private readonly IRegistryUtils _registryUtils;

        /// <summary>
        /// Only stores the five services. No argument is checked, so a null service fails at its
        /// first use, which in most paths is inside a catch that logs through _logger.
        /// </summary>
        public AvDetailedInfo(ILogService logger,
            IOperatingSystemUtils operatingSystemUtils,
            IFileSystemUtils fileSystemUtils,
            IAvEsUtils avUtils,
            IRegistryUtils registryUtils)
        {
            _logger = logger;
            _operatingSystemUtils = operatingSystemUtils;
            _fileSystemUtils = fileSystemUtils;
            _avUtils = avUtils;
            _registryUtils = registryUtils;
        }

        /// <summary>
        /// Pattern used whenever this class builds a date string itself, for example
        /// 2021-03-05T00:00:00. It carries no zone suffix. The branches format with an en-US
        /// CultureInfo, so the colon separators do not depend on the machine's culture. Values that
        /// branches copy verbatim from the registry or files do not follow this pattern.
        /// </summary>
        private static readonly string DateTimeString = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Returns the action key of the first table row whose name fragment appears in name and
        /// whose version range contains version. The table string is parsed again on every call, so
        /// the cost grows with the number of rows tried before a match.
        /// </summary>
        public string GetActionFromXml(string name, string version)
        {
            // An empty result means no row matched, or that name or version was missing. Callers
            // get "" rather than null.
            string action = "";
            // This check comes before the loop because the loop calls ToUpperInvariant on both
            // arguments, which would throw on null, and Regex.Match below needs a non-null
            // version.
            if (string.IsNullOrEmpty(name) ||
                string.IsNullOrEmpty(version))
            {
                return action;
            }
            // Product lookup table. Each product row maps a name fragment and a version range to
            // an action key, and VirusDefDateAndFile switches on that key. Several products share
            // one key when their definitions are read the same way. minVersion is required;
            // maxVersion is optional, and without it the range is open-ended.
            string avXMLString = @"<AVVendors>
                                            <AVVendor name='360 Total Security'>
                                                <products>
                                                    <product name='360 Total Security' minVersion='10' action='TotalSecurity10'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Symantec Corporation'>
                                                <products>
                                                    <product name='Symantec Endpoint Protection' minVersion='11' maxVersion='12' action='SymantecAV10.2.0'/>
                                                    <product name='Symantec Endpoint Protection' minVersion='12' maxVersion='13' action='SymantecAV12'/>
                                                    <product name='Symantec Endpoint Protection' minVersion='14' maxVersion='15' action='SymantecAV12'/>
                                                    <product name='Symantec Endpoint Protection' minVersion='22' action='NAV20'/>
                                                    <product name='Symantec AntiVirus' minVersion='10.1' maxVersion='10.2' action='SymantecAV10.1.5'/>
                                                    <product name='Symantec AntiVirus' minVersion='10.2' maxVersion='10.3' action='SymantecAV10.2.0'/>
                                                    <product name='Norton Internet Security' minVersion='15' maxVersion='17' action='SymantecAV10.1.5'/>
                                                    <product name='Norton Internet Security' minVersion='21' action='NAV20'/>
                                                    <product name='Norton AntiVirus' minVersion='19' action='NAV20'/>
                                                    <product name='Norton 360' minVersion='21' action='NAV20'/>
                                                    <product name='Norton Security' minVersion='21' action='NAV20'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='McAfee, Inc'>
                                                <products>
                                                    <product name='McAfee VirusScan' minVersion='7' maxVersion='8' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee VirusScan' minVersion='9' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee VirusScan Enterprise' minVersion='8' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee Anti-Virus and Anti-Spyware' minVersion='15' maxVersion='16' action='McAfeeVSE8.7.0'/>
                                                    <product name='McAfee Anti-Virus and Anti-Spyware' minVersion='16' action='McAfee16'/>
                                                    <product name='McAfee Security' minVersion='5' action='McAfeeVSE8.7.0'/>                                                    
                                                    <product name='McAfee Endpoint Security' minVersion='10' action='McAfeeEPS10'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Trellix'>
                                                <products>
                                                    <product name='Trellix Endpoint Security' minVersion='10' action='TrellixEPS10'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Sophos Corporation'>
                                                <products>
                                                    <product name='Sophos Anti-Virus' minVersion='7' action='SophosAV7.6'/>
                                                    <product name='Sophos Home' minVersion='10' action='SophosAV7.6'/>
                                                    <product name='Sophos Intercept X' minVersion='3' action='SophosInterceptX'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Kaspersky Lab'>
                                                <products>
                                                    <product name='Kaspersky Anti-Virus' minVersion='6.0.3' maxVersion='6.0.4' action='KasperskyAV6.0.3'/>   
                                                    <product name='Kaspersky Anti-Virus' minVersion='6.0.4' maxVersion='6.0.5' action='KasperskyAV6.0.4'/> 
                                                    <product name='Kaspersky Anti-Virus' minVersion='15.0.1' action='KasperskyAV15.0.1'/> 
                                                    <product name='Kaspersky Internet Security' minVersion='7' maxVersion='8' action='KasperskyAV7.0'/>
                                                    <product name='Kaspersky Internet Security' minVersion='14' maxVersion='15' action='KasperskyES14.0'/>
                                                    <product name='Kaspersky Internet Security' minVersion='15' action='KasperskyES15.0'/>
                                                    <product name='Kaspersky Endpoint Security' minVersion='8' maxVersion='9' action='KasperskyES8.0'/>
                                                    <product name='Kaspersky Endpoint Security' minVersion='10' maxVersion='11' action='KasperskyES10.0'/>
                                                    <product name='Kaspersky Endpoint Security' minVersion='11' action='KasperskyES11.0'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='BitDefender'>
                                                <products>
                                                    <product name='BitDefender Antivirus' minVersion='12' action='BitDefenderAV13.0'/>
                                                    <product name='Bitdefender Endpoint Security' minVersion='6' action='BitDefenderAV13.0'/> 
                                                    <product name='Endpoint Security by Bitdefender' minVersion='5' action='BitDefenderAV13.0'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='CA'>
                                                <products>
                                                    <product name='eTrust ITM' minVersion='8' action='eTrustITM8.1'/>   
                                                    <product name='CA Anti-Virus' minVersion='6' action='CAIS6.0'/>                                         
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Frisk Software'>
                                                <products>
                                                    <product name='F-PROT Antivirus for Windows' minVersion='1' maxVersion='2' action='FPROT6.0'/>    
                                                    <product name='F-PROT Antivirus for Windows' minVersion='6' action='FPROT6.0'/>    
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Panda Security'>
                                                <products>
                                                    <product name='Panda Internet Security' minVersion='13' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2010' minVersion='3' maxVersion='4' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2010' minVersion='11' maxVersion='12' action='PandaIS15.0'/> 
                                                    <product name='Panda Internet Security 2010' minVersion='15' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2013' minVersion='13' action='PandaIS15.0'/>
                                                    <product name='Panda Internet Security 2015' minVersion='4' action='PandaNano4'/>
                                                    <product name='Panda Antivirus Pro' minVersion='13' action='PandaIS15.0'/>
                                                    <product name='Panda Antivirus Pro 2013' minVersion='12' action='PandaIS15.0'/>
                                                    <product name='Panda Antivirus Pro 2015' minVersion='4' action='PandaNano4'/>
                                                    <product name='Panda Cloud' minVersion='2' maxVersion='3' action='PandaNano4'/>
                                                    <product name='Panda Cloud' minVersion='4' action='PandaNano4'/>
                                                    <product name='Panda Endpoint' minVersion='6' action='PandaNano4'/>
                                                    <product name='Panda Free' minVersion='1' action='PandaNano4'/> 
                                                    <product name='Panda Antivirus' minVersion='1' action='PandaNano4'/> 
                                                    <product name='Panda Dome' minVersion='1' action='PandaNano4'/> 
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Microsoft Corporation'>
                                                <products>
                                                    <product name='Microsoft Security Essentials' minVersion='1' action='MSSecEss2.0'/>  
                                                    <product name='Microsoft Forefront Client Security' minVersion='1' action='MSSecEss2.0'/>
                                                    <product name='Microsoft Forefront Endpoint Protection' minVersion='2' action='MSSecEss2.0'/>  
                                                    <product name='System Center 2012 Endpoint Protection' minVersion='2' maxVersion='3' action='MSSecEss2.0'/>
                                                    <product name='System Center 2012 Endpoint Protection' minVersion='4' action='MSSecEss2.0'/>    
                                                    <product name='System Center Endpoint Protection' minVersion='4' action='MSSecEss2.0'/> 
                                                    <product name='Microsoft Intune' minVersion='4' action='MSSecEss2.0'/>
                                                    <product name='Windows Defender' minVersion='4' action='WinDef4.0'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Trend Micro'>
                                                <products>
                                                    <product name='Trend Micro OfficeScan' minVersion='11' action='TrendMicroOS10.0'/>                                  
                                                    <product name='Trend Micro OfficeScan Antivirus' minVersion='8' maxVersion='9' action='TrendMicroOS10.0'/>                                        
                                                    <product name='Trend Micro OfficeScan Antivirus' minVersion='10' action='TrendMicroOS10.0'/> 
                                                    <product name='Trend Micro Apex One Antivirus' minVersion='14' action='TrendMicroAP14.0'/>
                                                    <product name='Trend Micro Antivirus' minVersion='11' action='TrendMicroTitanium6'/>
                                                    <product name='Trend Micro Titanium' minVersion='6' action='TrendMicroTitanium6'/>                                        
                                                    <product name='Trend Micro Titanium Internet Security' minVersion='6' action='TrendMicroTitanium6'/>
                                                    <product name='Trend Micro Client-Server Security Agent AntiVirus' minVersion='7' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Client/Server Security Agent Antivirus' minVersion='19' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Security Agent' minVersion='13' maxVersion='14' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Security Agent' minVersion='19' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Core Protection Module' minVersion='10' action='TrendMicroOS10.0'/>
                                                    <product name='Trend Micro Internet Security' minVersion='12' maxVersion='13' action='TrendMicroIS15'/>
                                                    <product name='Trend Micro Internet Security' minVersion='15' maxVersion='16' action='TrendMicroIS15'/>
                                                    <product name='Trend Micro Internet Security' minVersion='17' action='TrendIS17.5'/>
                                                </products>
                                            </AVVendor>
                                             <AVVendor name='F-Secure'>
                                                <products>
                                                    <product name='F-Secure Client Security' minVersion='7' action='F-SecCS9.0'/>
                                                    <product name='F-Secure Internet Security' minVersion='9' action='F-SecCS9.0'/>
                                                </products>
                                                </AVVendor>
                                             <AVVendor name='Norman'>
                                                <products>
                                                    <product name='Norman Security Suite' minVersion='8' action='Norman8'/>  
                                                    <product name='Norman Virus' minVersion='5' action='Norman8'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Avira'>
                                                <products>
                                                    <product name='Avira Desktop' minVersion='12' action='Avira12'/>  
                                                    <product name='Avira Antivirus' minVersion='15' action='Avira12'/>
                                                    <product name='Avira Security' minVersion='1' action='Avira12'/>
                                                    <product name='AntiVir Desktop' minVersion='9' action='Avira12'/>
                                                </products>
                                            </AVVendor>
                                             <AVVendor name='AVG Technologies'>
                                                <products>
                                                    <product name='AVG CloudCare' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG CloudCare' minVersion='15' action='AVG15'/>
                                                    <product name='AVG Anti-Virus' minVersion='12' maxVersion='13' action='AVG12'/>  
                                                    <product name='AVG Anti-Virus' minVersion='13' maxVersion='14' action='AVG13'/>
                                                    <product name='AVG Anti-Virus' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG Anti-Virus' minVersion='15' action='AVG15'/>
                                                    <product name='AVG AntiVirus Free' minVersion='14' maxVersion='15' action='AVG14'/> 
                                                    <product name='AVG AntiVirus Free' minVersion='15' action='AVG15'/> 
                                                    <product name='AVG Internet Security' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG Internet Security' minVersion='15' maxVersion='16' action='AVG15'/>
                                                    <product name='AVG Internet Security' minVersion='16' action='AVG16'/> 
                                                    <product name='AVG AntiVirus' minVersion='13' maxVersion='14' action='AVG13'/> 
                                                    <product name='AVG AntiVirus' minVersion='14' maxVersion='15' action='AVG14'/>
                                                    <product name='AVG AntiVirus' minVersion='15' maxVersion='16' action='AVG15'/>
                                                    <product name='AVG AntiVirus' minVersion='16' maxVersion='17' action='AVG16'/>
                                                    <product name='AVG Antivirus' minVersion='17' action='avast7'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='ESET'>
                                                <products>
                                                    <product name='ESET NOD32 Antivirus' minVersion='5' action='ESET5'/>      
                                                    <product name='ESET Smart Security' minVersion='4' action='ESET5'/>  
                                                    <product name='ESET Endpoint Security' minVersion='5' action='ESET5'/>   
                                                    <product name='ESET Endpoint Antivirus' minVersion='5' action='ESET5'/>  
                                                    <product name='ESET Security' minVersion='10' action='ESET5'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Avast Software'>
                                                <products>
                                                    <product name='avast! Antivirus' minVersion='7' action='avast7'/>  
                                                    <product name='Avast Antivirus' minVersion='12' maxVersion='13' action='avast7'/>
                                                    <product name='Avast Antivirus' minVersion='17' maxVersion='19' action='avast7'/>
                                                    <product name='Avast Antivirus' minVersion='23' action='avast7'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Faronics'>
                                                <products>
                                                    <product name='Faronics Anti-Virus Engine' minVersion='4' maxVersion='5' action='FAE4'/>  
                                                    <product name='Faronics Anti-Virus Engine' minVersion='6' maxVersion='7' action='FAE4'/>  
                                                    <product name='Faronics Anti-Virus Engine' minVersion='8' action='FAE4'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='LANDesk Software'>
                                                <products>
                                                    <product name='LANDesk Antivirus client' minVersion='9' action='LANDesk9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Lightspeed Systems'>
                                                <products>
                                                    <product name='Lightspeed Systems Security Agent' minVersion='6' action='LSSSA6'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Webroot Inc'>
                                                <products>
                                                    <product name='Webroot SecureAnywhere' minVersion='8' action='WebRSA8'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Central Command Inc'>
                                                <products>
                                                    <product name='Vexira Antivirus' minVersion='6' action='VexAVP7'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Check Point SOFTWARE TECHNOLOGIES LTD'>
                                                <products>
                                                    <product name='Check Point Endpoint Security' minVersion='7' action='ZA11'/> 
                                                    <product name='ZoneAlarm Antivirus' minVersion='11' action='ZA11'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='G Data Software AG'>
                                                <products>
                                                    <product name='G Data AntiVirus' minVersion='24' action='GDA24'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Fortinet Inc'>
                                                <products>
                                                    <product name='FortiClient AntiVirus' minVersion='5' action='FCAV5'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='K7 Computing'>
                                                <products>
                                                    <product name='K7AntiVirus' minVersion='12' maxVersion='13' action='K7AV'/>  
                                                    <product name='K7AntiVirus' minVersion='14' action='K7AV'/>
                                                    <product name='K7InternetSecurity' minVersion='15' action='K7AV'/>  
                                                    <product name='K7 Endpoint Security' minVersion='15' action='K7AV'/> 
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='BullGuard'>
                                                <products>
                                                    <product name='BullGuard AntiVirus' minVersion='14' action='BGAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Thirtyseven4 LLC'>
                                                <products>
                                                    <product name='Thirtyseven4 AntiVirus' minVersion='8' action='374AV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='MicroWorld Software Services Pvt Ltd'>
                                                <products>
                                                    <product name='eScan Internet Security' minVersion='9' action='eScanAV'/>  
                                                    <product name='eScan Anti-Virus' minVersion='9' action='eScanAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Baidu'>
                                                <products>
                                                    <product name='Baidu Antivirus' minVersion='4' action='BaiduAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='VIPRE'>
                                                <products>
                                                    <product name='VIPRE' minVersion='4' action='VIPREAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='TrustPort'>
                                                <products>
                                                    <product name='TrustPort Antivirus' minVersion='14' action='TPAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='COMODO'>
                                                <products>
                                                    <product name='COMODO Antivirus' minVersion='7' maxVersion='9' action='COMAV'/>           
                                                    <product name='COMODO Antivirus' minVersion='10' action='COMAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='AhnLab Inc'>
                                                <products>
                                                    <product name='AhnLab V3 Internet Security' minVersion='8' action='V3IS80'/>;  
                                                </products>
                                            </AVVendor>
                                          <AVVendor name='Emsisoft GmbH'>
                                                <products>
                                                    <product name='Emsisoft Internet Security' minVersion='9' action='EIS9'/>  
                                                    <product name='Emsisoft Anti-Malware' minVersion='9' action='EIS9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Scandium Security Inc'>
                                                <products>
                                                    <product name='UnThreat AntiVirus' minVersion='6' action='UAV6'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Total Defense Inc'>
                                                <products>
                                                    <product name='Total Defense Anti-Virus' minVersion='9' action='TDAV9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Chili Security ApS'>
                                                <products>
                                                    <product name='Chili Antivirus' minVersion='18' action='CHISAV18'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Quick Heal Technologies Ltd'>
                                                <products>
                                                    <product name='Quick Heal Antivirus' minVersion='9' action='QHAV9'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Mega HighTech S.L(Cerber Labs)'>
                                                <products>
                                                    <product name='Cerber Antivirus' minVersion='0' action='CERBERAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='KingSoft'>
                                                <products>
                                                    <product name='Kingsoft Antivirus' minVersion='2012' action='KINGAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='My Security Center Ltd'>
                                                <products>
                                                    <product name='MYSecurityCenter Antivirus' minVersion='16' action='MYSCAV18'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Sourcefire Inc'>
                                                <products>
                                                    <product name='Immunet' minVersion='3' action='IMMUNET'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Hauri Inc'>
                                                <products>
                                                    <product name='ViRobot' minVersion='2014' action='VIROBOT'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='iolo technologies LLC'>
                                                <products>
                                                    <product name='System Shield' minVersion='10' action='AUTHAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='CenterTools Software GmbH'>
                                                <products>
                                                    <product name='CenterTools DriveLock' minVersion='7' action='AUTHAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='TeamViewer GmbH'>
                                                <products>
                                                    <product name='ITbrain Anti-Malware' minVersion='1' action='ITBRAINAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Cylance Inc'>
                                                <products>
                                                    <product name='CylancePROTECT' minVersion='1' action='CYLANCEAV'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='IBM'>
                                                <products>
                                                    <product name='BigFix' minVersion='12' action='BIGFIXAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='IObit Pty'>
                                                <products>
                                                    <product name='IObit Malware Fighter' minVersion='4' action='IOBIT4'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='TG SOFT'>
                                                <products>
                                                    <product name='VirIT eXplorer' minVersion='8' action='VIRIT8'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Malwarebytes'>
                                                <products>
                                                    <product name='Malwarebytes' minVersion='3' action='MALWAREBYTES3'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='CrowdStrike Inc'>
                                                <products>
                                                    <product name='CrowdStrike' minVersion='3' maxVersion='5' action='CROWDSTRIKE3'/>
                                                    <product name='CrowdStrike' minVersion='6' action='CROWDSTRIKE6'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Cisco Systems Inc'>
                                                <products>
                                                    <product name='Cisco AMP for Endpoints' minVersion='5' action='CISCO6'/>  
                                                    <product name='Cisco Secure Endpoint' minVersion='8' action='CISCO8'/>
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='Heimdal'>
                                                <products>
                                                    <product name='Thor Vigilance' minVersion='11' action='THORAV'/>  
                                                </products>
                                            </AVVendor>
                                            <AVVendor name='VMware'>
                                                <products>
                                                    <product name='Carbon Black Cloud' minVersion='3' action='CB3'/>  
                                                </products>
                                            </AVVendor>
                                           <AVVendor name='SentinelOne Inc'>
                                                <products>
                                                    <product name='Sentinel Agent' minVersion='21' action='S1'/>  
                                                </products>
                                            </AVVendor>
                                          </AVVendors>";
            // The reader is closed after the loop. An exception thrown outside the per-row try
            // ends the method without reaching Close.
            XmlReader xmlReader= XmlReader.Create(new StringReader(avXMLString));
            // Read walks every node in document order. Vendor grouping therefore plays no part in
            // matching, and a product row under one vendor can shadow a row under a later vendor.
            while (xmlReader.Read())
            {
                // Only product elements are examined. AVVendor and products elements are passed
                // over, and the vendor name attribute is never read or compared.
                if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == "product"))
                {                    
                    // Every product row in the table has name, minVersion and action attributes,
                    // so these three values are never null when the string is left as written. A
                    // row added without one of them would throw on the ToUpperInvariant or
                    // Contains call below.
                    string avNames = xmlReader.GetAttribute("name");
                    string minVersion = xmlReader.GetAttribute("minVersion");
                    // Null when the row has no maxVersion attribute. The null test further down
                    // then leaves the range open at the top, so any version at or above minVersion
                    // matches that row.
                    string maxVersion = xmlReader.GetAttribute("maxVersion");
                    // Copied to the result as written, including case, because VirusDefDateAndFile
                    // compares keys with case-sensitive switch labels.
                    string innerAction = xmlReader.GetAttribute("action");
                    // The XML name only has to appear somewhere inside the detected name, ignoring
                    // case. Rows are tried in document order and the first row that matches both
                    // name and version wins. A broad name placed above a narrower one can
                    // therefore claim the product first. For example, "Trend Micro OfficeScan"
                    // (min 11) is tested before "Trend Micro OfficeScan Antivirus", so "Trend
                    // Micro OfficeScan Antivirus 11.0" stops at the first row.
                    bool containsAVProduct = name.ToUpperInvariant().Contains(avNames.ToUpperInvariant());
                    // Starts false, so a reported version that cannot be parsed counts as no match
                    // for every row, even when the name matched.
                    bool containsAVVersion = false;
                    Version minAVVersion;
                    // These attributes come from the fixed table above. A minVersion that is not a
                    // number throws here, outside the try, and ends the whole lookup.
                    if (minVersion.Contains("."))
                    {
                        minAVVersion = new Version(minVersion);
                    }
                    else
                    {
                        // An attribute without a dot becomes major.0. new Version("10") would
                        // throw, because Version needs at least two components. "10" therefore
                        // compares as 10.0, and any 10.x.y is at or above it.
                        minAVVersion = new Version(Int32.Parse(minVersion), 0);
                    }
                    // A failure inside this try leaves containsAVVersion at its last value. That
                    // value is false when the reported version itself cannot be parsed, so such a
                    // product never matches any row.
                    try
                    {
                        // Only the first dotted run of digits in the reported version is used, so
                        // "Build 12.1.671.4971 MP1" compares as 12.1.671.4971. A version with no
                        // dot gives an empty match, and new Version("") throws. The catch below
                        // logs that, containsAVVersion stays false, and the row is skipped.
                        var detectedVersion = new Version(Regex.Match(version, "\\d+\\.\\d+\\.?\\d*\\.?\\d*").Value);
                        // The lower bound is inclusive. CompareTo returns -1 only when the
                        // detected version is below minVersion, so 10.0 itself passes a minVersion
                        // of 10.
                        containsAVVersion = (detectedVersion.CompareTo(minAVVersion) != -1);
                        // The upper bound is checked only after the lower bound passed. A version
                        // below minVersion is rejected without parsing maxVersion.
                        if (containsAVVersion && maxVersion != null)
                        {
                            Version maxAVVersion;
                            if (maxVersion.Contains("."))
                            {
                                // Dotted maxima such as 6.0.4 or 10.3 are parsed directly. With
                                // 10.3 as the exclusive maximum, 10.2.9 passes but 10.3.0 does
                                // not, because 10.3.0 has a defined build and therefore compares
                                // above 10.3.
                                maxAVVersion = new Version(maxVersion);
                            }
                            else
                            {
                                // A dotless maximum such as 12 becomes 12.0. Because a version
                                // with more components compares above one with fewer, 12.0.1 is
                                // also excluded, while 11.9.999 still falls inside the range.
                                maxAVVersion = new Version(Int32.Parse(maxVersion), 0);
                            }
                            // The upper bound is exclusive, so each row covers [minVersion,
                            // maxVersion). A minVersion of 11 with a maxVersion of 12 accepts 11.0
                            // through 11.9.x but not 12.0. Two rows for one product can share a
                            // boundary without overlapping.
                            containsAVVersion = (detectedVersion.CompareTo(maxAVVersion) == -1);
                        }
                    }
                    catch (Exception ex){
                        // Only the exception type and message are logged, without the stack trace.
                        // Processing continues with the match test below for this same row.
                        _logger.Log(LogLevel.Error, "GetActionFromXml: " + ex.GetType().Name + " - " + ex.Message);
                    }
                    // Both tests must hold. A product whose name matches rows but whose version
                    // fits none of them leaves action empty after the last row.
                    if (containsAVProduct && containsAVVersion)
                    {
                        // Logs the detected name and version and the table name, all upper-cased,
                        // at Info level once per successful lookup.
                        _logger.Log(LogLevel.Info, string.Format(
                            "GetActionFromXml: Found Action - Product:" + name.ToUpperInvariant() + @", xml name: " + avNames.ToUpperInvariant() + @", detected version: " + version.ToUpperInvariant()));
                        // The key is copied exactly as written in the table. Keys such as
                        // "SymantecAV12" are shared by several rows, so the caller cannot tell
                        // from the key alone which row matched.
                        action = innerAction;
                        // The first match ends the scan, so later rows that would also match are
                        // never considered.
                        break;
                    }
                    else
                    {
                        // Misses are logged at Debug level for every row tried, so one lookup can
                        // produce one line per table row.
                        _logger.Log(LogLevel.Debug, string.Format(string.Format("GetActionFromXml: Product:{0}, xml name: {1}, detected version: {2}, containsAVProduct: {3}, containsAVVersion: {4}",
                            name.ToUpperInvariant(), avNames.ToUpperInvariant(), version.ToUpperInvariant(), containsAVProduct, containsAVVersion)));
                    }
                }
            }
            // Close releases the reader over the in-memory table string. No file handle is
            // involved.
            xmlReader.Close();
            return action;
        }

        /// <summary>
        /// Fills product.DefFile and product.DefDate from the product-specific source chosen by
        /// action. An unknown or null action leaves both empty. Any exception inside the switch is
        /// logged and swallowed. Whatever was gathered before the exception is still written to the
        /// product, so a name can be reported without a date. InnerErrorCode is set to "AVP200"
        /// when the branch sets needsError, or when both a definition and a date were found.
        /// Otherwise it is left as it was.
        /// </summary>
        public void VirusDefDateAndFile(AVProduct product,string action)
        {
            // These locals are snapshots taken before any branch runs. Branches that replace
            // product.Version also reassign avVersion, so later steps in the same branch see the
            // new value.
            string avProduct = product.Name;
            string avVersion = product.Version;
            // The BIGFIXAV branch reads ExePath only through this copy. Other branches read
            // product.ExePath or product.ReportingPath directly.
            string avFile = product.ExePath;
            // This entry is written before action is checked, so every call logs its inputs,
            // including calls with a null or unknown key.
            _logger.Log(LogLevel.Trace, "VirusDefDateAndFile: avProduct:{0}, avVersion:{1}, action:{2}, avFile:{3}", avProduct, avVersion, action, avFile);
            // Both outputs start empty. That empty value is what the product receives whenever a
            // branch finds nothing or throws before assigning.
            string avFileDefinition = string.Empty;
            string avFileDefinitionDate = string.Empty;
            // Scratch path shared by several branches, often for a definition file. It is never
            // copied to the product.
            string path = string.Empty;
            // Holds whatever intermediate value a branch needs, such as a registry path value or a
            // built file path. Its content differs by branch, and it is not reported.
            string avExtraFileInfo = string.Empty;
            // Set only by branches for products that keep no local definitions, so the status code
            // below is set even though DefFile and DefDate may be empty.
            bool needsError = false;
            // A single try covers the whole switch. The first exception in any branch ends that
            // branch, and control goes straight to the assignments after the catch, carrying
            // whatever was gathered so far.
            try
            {
                // A null key skips the switch. An unknown key matches no label, and the switch has
                // no default, so both cases end with empty values and an unchanged InnerErrorCode.
                if (action != null)
                {
                    // Switch labels compare strings with ordinal, case-sensitive equality. Keys
                    // must match the table's action attributes exactly, including dots and case.
                    switch (action)
                    {
                        // The version comes from the uninstall entry, and the definition data from
                        // a plugins folder located relative to the executable, not from the
                        // registry.
                        case "TotalSecurity10":
                            {
                                string displayVersion = _registryUtils.GetRegistryValueHKLMToString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\360TotalSecurity", "DisplayVersion");
                                if (!string.IsNullOrWhiteSpace(displayVersion))
                                {
                                    // Only product.Version changes here. avVersion keeps the old
                                    // value because nothing later in this branch reads it.
                                    product.Version = displayVersion;
                                }
                                // The definition folder is found relative to the reporting
                                // executable rather than through the registry. An empty result
                                // means the folder does not exist, and nothing further is read.
                                string defFolder = Get360TotalSecurityDefinitionFolder(product.ExePath);
                                if (string.IsNullOrWhiteSpace(defFolder))
                                {
                                    break;
                                }
                                // The last path segment becomes the definition name. start > 0
                                // excludes a path with no backslash, or one that starts with it.
                                int start = defFolder.LastIndexOf('\\');
                                if (start > 0)
                                {
                                    // Get360TotalSecurityDefinitionFolder always returns either ""
                                    // or a path ending in deepscan\SDEng\Plugins. The name taken
                                    // here is therefore always "Plugins", and only the date
                                    // varies.
                                    avFileDefinition = defFolder.Substring(start + 1);
                                }
                                // The Plugins folder's own timestamp is the definition date.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(defFolder);
                                break;
                            }
                        case "KasperskyES10.0":
                            {
                                // Service pack SP1 is tried first, then SP2. The plain KES10 key
                                // further down is used only if neither yields a date.
                                string KesRootRegPath = "Software\\KasperskyLab\\protected\\KES10SP1\\environment";
                                // The SP1 key is read first. The empty-string comparison below
                                // decides whether the SP2 key is needed.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(KesRootRegPath, "UpdateRoot");
                                if (avExtraFileInfo == "")
                                {
                                    avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString("Software\\KasperskyLab\\protected\\KES10SP2\\environment", "UpdateRoot");
                                    if (avExtraFileInfo != "")
                                    {
                                        // KesRootRegPath is switched so that the DataRoot read
                                        // below comes from the same key that supplied UpdateRoot.
                                        KesRootRegPath = "Software\\KasperskyLab\\protected\\KES10SP2\\environment";
                                    }
                                }
                                if (avExtraFileInfo != "")
                                {
                                    // UpdateRoot is a URL-like path. The definition name is
                                    // everything after the last '/'. With no '/', LastIndexOf
                                    // gives -1, the +1 makes it 0, and the whole value is used.
                                    // For example "…/updates/index/u0607g.xml" gives "u0607g.xml".
                                    int start = avExtraFileInfo.LastIndexOf('/') + 1;
                                    avFileDefinition = avExtraFileInfo.Substring(start);
                                    // The definition name is looked up under DataRoot\Data. If
                                    // DataRoot is empty, the path starts with "\Data\".
                                    path = _registryUtils.GetRegistryValueHKLMToString(KesRootRegPath, "DataRoot") + "\\Data\\" + avFileDefinition;
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                    // When the file timestamp is unavailable, the date is taken
                                    // from the UpdateDate attribute in the file itself. The text
                                    // up to the first space is read as ddMMyyyy. If that text has
                                    // no space, IndexOf returns -1, Substring throws, and the
                                    // outer catch ends this branch.
                                    if (avFileDefinitionDate == string.Empty)
                                    {
                                        string avContentInfo = ParseDefinitionFileForUpdateDateKAV(path);
                                        // Example: if the parser returns 05032021 1230" …, the
                                        // text up to the space is 05032021, which ddMMyyyy reads
                                        // as 5 March 2021.
                                        avFileDefinitionDate =
                                            _avUtils.ConvertStringToUTC(
                                                avContentInfo.Substring(0, avContentInfo.IndexOf(' ')), "ddMMyyyy");
                                    }
                                }
                                // This runs when neither service pack key produced a date,
                                // including when SP1 or SP2 gave a name but no date. In that case
                                // the name is overwritten as well.
                                if (avFileDefinitionDate == "")
                                {
                                    // The plain key goes through the same UpdateRoot and DataRoot
                                    // steps as the service-pack keys, including the ddMMyyyy
                                    // fallback.
                                    KesRootRegPath = "Software\\KasperskyLab\\protected\\KES10\\environment";
                                    avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(KesRootRegPath, "UpdateRoot");
                                    // If this key has no UpdateRoot either, the name and date keep
                                    // what the service-pack attempt left. That can be a name
                                    // without a date.
                                    if (avExtraFileInfo != "")
                                    {
                                        int start = avExtraFileInfo.LastIndexOf('/') + 1;
                                        avFileDefinition = avExtraFileInfo.Substring(start);
                                        path = _registryUtils.GetRegistryValueHKLMToString(KesRootRegPath, "DataRoot") + "\\Data\\" + avFileDefinition;
                                        avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                        if (avFileDefinitionDate == string.Empty)
                                        {
                                            string avContentInfo = ParseDefinitionFileForUpdateDateKAV(path);
                                            avFileDefinitionDate = _avUtils.ConvertStringToUTC(avContentInfo.Substring(0, avContentInfo.IndexOf(' ')), "ddMMyyyy");
                                        }
                                    }
                                }
                                break;
                            }
                        // Single-key form of the same recipe, under the protected AVP14.0.0
                        // environment key.
                        case "KasperskyES14.0":
                            {
                                string regPath2 = "Software\\KasperskyLab\\protected\\AVP14.0.0\\environment";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath2, "UpdateRoot");
                                // UpdateRoot is not checked for emptiness here. An empty value
                                // gives an empty definition name, and the path points at the Data
                                // folder itself.
                                int start2 = avExtraFileInfo.LastIndexOf('/') + 1;
                                avFileDefinition = avExtraFileInfo.Substring(start2);
                                path = _registryUtils.GetRegistryValueHKLMToString(regPath2, "DataRoot") + "\\Data\\" + avFileDefinition;
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    string avContentInfo3 = ParseDefinitionFileForUpdateDateKAV(path);
                                    // Same ddMMyyyy fallback as above. An UpdateDate text without
                                    // a space throws into the outer catch, and the definition name
                                    // already set is still reported.
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avContentInfo3.Substring(0, avContentInfo3.IndexOf(' ')), "ddMMyyyy");
                                }
                                break;
                            }
                        // Derives the registry key from the product's own version string instead
                        // of a fixed key. It tries three version components first and then two.
                        case "KasperskyES15.0":
                            {
                                Regex regexShortVer2 = new Regex(@".*?(?<shortVer>\d+\.\d+\.\d+).*");
                                // A null product.Version makes Match throw. The outer catch then
                                // leaves both values empty.
                                Match match = regexShortVer2.Match(product.Version);
                                string shortVer = string.Empty;
                                if (match.Success)
                                {
                                    shortVer = match.Groups["shortVer"].Value;
                                    // With "15.0.2" this reads the key
                                    // Software\KasperskyLab\AVP15.0.2\environment; see
                                    // GetKasperskyDefInfo for how a missing file clears the name.
                                    GetKasperskyDefInfo(shortVer, out avFileDefinition, out avFileDefinitionDate);
                                }

                                // Success is judged by the definition name only.
                                // GetKasperskyDefInfo clears the name whenever the file is
                                // missing, so a non-empty name means the file existed.
                                if (!string.IsNullOrWhiteSpace(avFileDefinition))
                                {
                                    break;
                                }
                                Regex regexShortVer = new Regex(@".*?(?<shortVer>\d+\.\d+).*");
                                var shortMatch = regexShortVer.Match(product.Version);
                                string mediumShortVer = string.Empty;
                                // A version with no dotted pair at all leaves both values empty,
                                // since the first attempt could not have matched either.
                                if (!shortMatch.Success)
                                {
                                    break;
                                }
                                mediumShortVer = shortMatch.Groups["shortVer"].Value;
                                // GetKasperskyDefInfo resets both outputs at its start, so if this
                                // key also yields no existing file, the name and the date both end
                                // empty.
                                GetKasperskyDefInfo(mediumShortVer, out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        // Same recipe under the protected KES environment key, with no emptiness
                        // check on UpdateRoot. An empty value behaves as described in the
                        // KasperskyES14.0 branch.
                        case "KasperskyES11.0":
                            {
                                string regPath = "Software\\KasperskyLab\\protected\\KES\\environment";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath, "UpdateRoot");
                                int start = avExtraFileInfo.LastIndexOf('/') + 1;
                                avFileDefinition = avExtraFileInfo.Substring(start);
                                path = _registryUtils.GetRegistryValueHKLMToString(regPath, "DataRoot") + "\\Data\\" + avFileDefinition;
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    string avContentInfo = ParseDefinitionFileForUpdateDateKAV(path);
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avContentInfo.Substring(0, avContentInfo.IndexOf(' ')), "ddMMyyyy");
                                }
                                break;
                            }
                        // Reads a definitions directory from the registry. The definition name is
                        // its last segment, and the date comes from a file inside it or in its
                        // parent.
                        case "NAV20":
                            {
                                // AVDEFMGR holds a definitions directory whose last segment is the
                                // definition set name. When the first key is empty, the SDSDefs
                                // subkey is tried.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString("Software\\Norton\\{0c55c096-0f1d-4f28-aaa2-85ef591126e7}\\SharedDefs", "AVDEFMGR");

                                if (avExtraFileInfo == "")
                                {
                                    avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString("Software\\Norton\\{0c55c096-0f1d-4f28-aaa2-85ef591126e7}\\SharedDefs\\SDSDefs", "AVDEFMGR");
                                }

                                // start is the position of the last backslash. It is used both to
                                // cut out the name and to form the parent directory below.
                                int start = avExtraFileInfo.LastIndexOf('\\');
                                // Without a backslash there is no directory to read, so the name
                                // and date stay empty.
                                if (start == -1)
                                {
                                    break;
                                }
                                // Example: a value of C:\Defs\ABC gives the name ABC. The date
                                // files are then C:\Defs\ABC\VersionInfo.dat and
                                // C:\Defs\definfo.dat.
                                avFileDefinition = avExtraFileInfo.Substring(start + 1);
                                // VersionInfo.dat inside the definitions directory is preferred.
                                // If it gives no timestamp, definfo.dat in the parent directory is
                                // used instead.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + "\\VersionInfo.dat");
                                if (avFileDefinitionDate != string.Empty)
                                {
                                    break;
                                }
                                // Cuts the value at its last backslash, so definfo.dat is looked
                                // for one level up from the definitions directory.
                                avExtraFileInfo = avExtraFileInfo.Substring(0, start);
                                // If this timestamp is also empty, the branch reports a name
                                // without a date, and InnerErrorCode stays unchanged.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + "\\definfo.dat");
                                break;
                            }
                        // In the AVG12 to AVG16 branches the definition name is a fixed file name,
                        // and only its timestamp varies between machines.
                        case "AVG12":
                            {
                                string regPath9 = @"Software\AVG\AVG2012";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath9, "AVGAllUsersDir");
                                // The fixed name is reported even when the file does not exist, so
                                // a missing file shows up as a name with an empty date.
                                avFileDefinition = "avg12infoavi.ctf";
                                // AVGAllUsersDir is concatenated without a separator, so its value
                                // must already end in a backslash.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + @"update\download\" + avFileDefinition);
                                break;
                            }
                        // Same layout as AVG12, except that the file is incavi.avm in the avi
                        // folder under the 2013 key.
                        case "AVG13":
                            {
                                string regPath10 = @"Software\AVG\AVG2013";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath10, "AVGAllUsersDir");
                                avFileDefinition = "incavi.avm";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + @"avi\" + avFileDefinition);
                                break;
                            }
                        // Identical to AVG13 except for the year in the registry key.
                        case "AVG14":
                            {
                                string regPath11 = @"Software\AVG\AVG2014";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath11, "AVGAllUsersDir");
                                avFileDefinition = "incavi.avm";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + @"avi\" + avFileDefinition);
                                break;
                            }
                        // Identical to AVG14 except for the year in the registry key.
                        case "AVG15":
                            {
                                string regPath12 = @"Software\AVG\AVG2015";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath12, "AVGAllUsersDir");
                                avFileDefinition = "incavi.avm";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + @"avi\" + avFileDefinition);
                                break;
                            }
                        // Uses the unversioned AV key instead of a year-named one. The local
                        // reuses the name regPath12 from the AVG15 branch, which compiles because
                        // each case body is its own block.
                        case "AVG16":
                            {
                                string regPath12 = @"Software\AVG\AV";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath12, "AVGAllUsersDir");
                                avFileDefinition = "incavi.avm";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + @"avi\" + avFileDefinition);
                                break;
                            }
                        // The version, definition and date all come from one Info key, with
                        // lastupd.ver as a fallback source for the definition.
                        case "ESET5":
                            {
                                string regPath13 = @"Software\ESET\ESET Security\CurrentVersion\Info";
                                // AppDataDir is also joined without a separator and must end in a
                                // backslash for the Updfiles path to resolve.
                                string appDataPath = _registryUtils.GetRegistryValueHKLMToString(regPath13, "AppDataDir");
                                // ProductVersion replaces the detected version only when it is
                                // non-empty.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath13, "ProductVersion");
                                if (avExtraFileInfo.Length > 0)
                                {
                                    // The chained assignment keeps product.Version and avVersion
                                    // equal. The other branches that override the version use the
                                    // same pattern.
                                    product.Version = avVersion = avExtraFileInfo;
                                }
                                // The registry ScannerVersion takes priority. lastupd.ver is
                                // parsed only when it is empty, but its timestamp is always used
                                // for the date.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regPath13, "ScannerVersion");
                                if (avFileDefinition.Length == 0)
                                {
                                    // See ParseEsetUpdateFile. It returns the version= value on
                                    // the line after the CONTINUOUS_ENGINE header, or "".
                                    avFileDefinition = ParseEsetUpdateFile(appDataPath + @"Updfiles\lastupd.ver");
                                }
                                // A missing lastupd.ver gives an empty date even when
                                // ScannerVersion supplied a name.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(appDataPath + @"Updfiles\lastupd.ver");
                                break;
                            }
                        // CommonPath is joined with a leading backslash, unlike the AVG branches,
                        // so it is expected without a trailing one.
                        case "GDA24":
                            {
                                string regPath14 = @"Software\G Data\AntiVirenKit";
                                string commonPath = _registryUtils.GetRegistryValueHKLMToString(regPath14, "CommonPath");
                                avFileDefinition = "GDAV.vdb";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(commonPath + @"\AVKScanP\G Data\" + avFileDefinition);
                                break;
                            }
                        case "FCAV5":
                            {
                                // The x64 Program Files folder is checked first, then the x86 one.
                                // GetFortiClientDefinition repeats the same choice and returns
                                // just the file name of the newest vir* file. That name is
                                // appended to the folder chosen here.
                                string path2 = Constants.GetProgramFilesPath() + @"\Fortinet\FortiClient\vir_sig\";
                                if (!Directory.Exists(path2))
                                {
                                    path2 = Constants.GetProgramFilesPathx86() + @"\Fortinet\FortiClient\vir_sig\";
                                }
                                // If the folder holds no vir* file, the name is empty and path2
                                // names the folder itself rather than a file.
                                avFileDefinition = GetFortiClientDefinition();
                                path2 += avFileDefinition;
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path2);
                                break;
                            }
                        // The definition name is a fixed index file name. Its timestamp under
                        // DataPath is the date.
                        case "374AV":
                            {
                                string regPath15 = @"Software\Thirtyseven4\Thirtyseven4 AntiVirus";
                                string dataPath = _registryUtils.GetRegistryValueHKLMToString(regPath15, "DataPath");
                                // The fixed name is reported even if DataPath is empty or the file
                                // is absent.
                                avFileDefinition = "bs000000.inx";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(dataPath + @"\" + "bs000000.inx");
                                // CurrentVersion replaces the detected version when it is
                                // non-empty. This runs after the date read, so a throw there would
                                // skip it.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath15, "CurrentVersion");
                                if (avExtraFileInfo.Length > 0)
                                {
                                    product.Version = avVersion = avExtraFileInfo;
                                }
                                break;
                            }
                        // The definition comes from the registry, and the date from a scanner file
                        // named after it, with a registry QWORD as the fallback.
                        case "COMAV":
                            {
                                // All spaces are removed from the detected version, so "8 .0"
                                // becomes "8.0". avVersion is not used again in this branch.
                                product.Version = avVersion = avVersion.Replace(" ", "");
                                // AvDbVersion serves both as the reported definition and as the
                                // suffix used to find the .cav file.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\COMODO\CIS\Data", "AvDbVersion");
                                // The date comes from a scanner file whose name ends in the
                                // database version plus ".cav". The AvDbUpdateDate QWORD is the
                                // fallback when no such file exists.
                                avFileDefinitionDate = GetComodoVirusDefinition(avFileDefinition);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    // Reached only when no matching .cav file was found. The
                                    // registry helper does the QWORD-to-date conversion and sets
                                    // its output format.
                                    avFileDefinitionDate = _registryUtils.ConvertQWORDValueToDateUTC(@"Software\COMODO\CIS\Data", "AvDbUpdateDate");
                                }
                                break;
                            }
                        // See GetTotalDefenseAVClientDefinition. The signature version comes from
                        // the registry and the date from vet.dat.
                        case "TDAV9":
                            {
                                GetTotalDefenseAVClientDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "QHAV9":
                            {
                                // ProgramFiles expands to the x86 folder in a 32-bit process on a
                                // 64-bit OS. Stripping " (x86)" on WOW64 then reaches the native
                                // folder. The date and the definition name both come from the same
                                // file's timestamp.
                                path = System.Environment.GetEnvironmentVariable("ProgramFiles");
                                path += @"\Common Files\Quick Heal\Definitions\strmdata.dat";
                                if (File.Exists(path))
                                {
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                    avFileDefinition = _avUtils.VirusDefinitionFromFileTimeStamp(path);
                                }
                                else if (_operatingSystemUtils.IsWow64())
                                {
                                    // Replace changes the path only when it contains " (x86)".
                                    // Otherwise the same missing path is checked again and nothing
                                    // is set.
                                    path = path.Replace(" (x86)", "");
                                    if (File.Exists(path))
                                    {
                                        avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                        avFileDefinition = _avUtils.VirusDefinitionFromFileTimeStamp(path);
                                    }
                                }
                                break;
                            }
                        // The definition comes from CurDefs in definfo.dat under Common AppData.
                        // The date is that file's timestamp, or the date at the start of CurDefs.
                        case "SymantecAV10.2.0":
                            {
                                String regKeyPath10_2_0 = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
                                // Common AppData is read from the Shell Folders key, not from the
                                // environment.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regKeyPath10_2_0, "Common AppData") + @"\Symantec\Definitions\VirusDefs\definfo.dat";
                                // The file is parsed for the 12-character CurDefs value before its
                                // timestamp is read.
                                avFileDefinition = ParseDefinitionfileSymantecAV(avExtraFileInfo);
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    // CurDefs starts with a yyyyMMdd date, so its first 8
                                    // characters are the fallback date.
                                    // ParseDefinitionfileSymantecAV returns "" on failure, and
                                    // Substring(0, 8) on "" throws into the outer catch.
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avFileDefinition.Substring(0, 8), "yyyyMMdd");
                                }
                                break;
                            }
                        // Same parse and fallback as SymantecAV10.2.0, with the folder taken from
                        // the AVENGEDEFS value.
                        case "SymantecAV10.1.5":
                            {
                                String regKeyPath10_1_5 = @"Software\Symantec\InstalledApps";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regKeyPath10_1_5, "AVENGEDEFS") + @"\definfo.dat";
                                avFileDefinition = ParseDefinitionfileSymantecAV(avExtraFileInfo);
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    // Example: a CurDefs value of 20210305.002 gives 20210305,
                                    // which yyyyMMdd reads as 5 March 2021.
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avFileDefinition.Substring(0, 8), "yyyyMMdd");
                                }
                                break;
                            }
                        case "SophosInterceptX":
                            {
                                string regPathHitman = @"SOFTWARE\Sophos\AutoUpdate\UpdateStatus\CloudSubscriptions\WindowsCloudHitmanProAlert";
                                // Both values come straight from the registry. DefDate here is
                                // whatever string the Version value holds, not a timestamp in
                                // DateTimeString format.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regPathHitman, "SDDS3Suite");
                                avFileDefinitionDate = _registryUtils.GetRegistryValueHKLMToString(regPathHitman, "Version");
                                // The product is renamed, and its version is replaced only when
                                // the NextGen subscription reports one.
                                product.Name = "Sophos Endpoint Agent";
                                string agentVersion = _registryUtils.GetRegistryValueHKLMToString(@"SOFTWARE\Sophos\AutoUpdate\UpdateStatus\CloudSubscriptions\WindowsCloudNextGen", "Version");
                                if (string.IsNullOrWhiteSpace(agentVersion))
                                {
                                    // Without a NextGen version the detected version stays, but
                                    // the product name has already been changed above.
                                    break;
                                }
                                product.Version = agentVersion;
                                break;
                            }
                        // Same UpdateRoot and DataRoot steps as the other fixed-key branches, but
                        // under the AVP6 environment key.
                        case "KasperskyAV6.0.3":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\KasperskyLab\AVP6\environment", "UpdateRoot");
                                int start = avExtraFileInfo.LastIndexOf('/') + 1;
                                avFileDefinition = avExtraFileInfo.Substring(start);
                                path = _registryUtils.GetRegistryValueHKLMToString(@"Software\KasperskyLab\AVP6\environment", "DataRoot") + "\\Data\\" + avFileDefinition;
                                // This branch reads a directory timestamp, unlike the other
                                // Kaspersky branches. Its fallback keeps the raw UpdateDate text
                                // up to the first space, without converting it to UTC.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(path);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    string avContentInfo = ParseDefinitionFileForUpdateDateKAV(path);
                                    // Without a space, IndexOf returns -1 and Substring throws
                                    // into the outer catch, so this fallback also needs a space
                                    // after the date.
                                    avFileDefinitionDate = avContentInfo.Substring(0, avContentInfo.IndexOf(' '));
                                }
                                break;
                            }
                        // Reads the protected AVP80 environment key with the file-timestamp recipe
                        // and the ddMMyyyy fallback.
                        case "KasperskyAV6.0.4":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\KasperskyLab\protected\AVP80\environment", "UpdateRoot");
                                int start4 = avExtraFileInfo.LastIndexOf('/') + 1;
                                avFileDefinition = avExtraFileInfo.Substring(start4);
                                path = _registryUtils.GetRegistryValueHKLMToString(@"Software\KasperskyLab\protected\AVP80\environment", "DataRoot") + "\\Data\\" + avFileDefinition;
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    string avContentInfo4 = ParseDefinitionFileForUpdateDateKAV(path);
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avContentInfo4.Substring(0, avContentInfo4.IndexOf(' ')), "ddMMyyyy");
                                }
                                break;
                            }
                        // Newest pattern file from the application folder, with the version from
                        // the uninstall entry.
                        case "TrendMicroOS10.0":
                            {
                                // The newest pattern file name (lpt$* or icrc$*) is joined to
                                // Application Path with no separator, so that registry value must
                                // end in a backslash.
                                avFileDefinition = GetTrendMicroDefinitionFile(@"Software\TrendMicro\PC-cillinNTCorp\CurrentVersion", true);
                                // The same key is read twice: inside GetTrendMicroDefinitionFile
                                // to list the folder, and here to build the full path.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(_registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\PC-cillinNTCorp\CurrentVersion", "Application Path") + avFileDefinition);
                                // The uninstall DisplayVersion replaces the product version when
                                // it is non-empty.
                                string displayVersion = _registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\OfficeScanNT", "DisplayVersion");
                                if (displayVersion.Length > 0)
                                {
                                    product.Version = avVersion = displayVersion;
                                }
                                break;
                            }
                        case "TrendMicroAP14.0":
                            {
                                // The definition and date come from the registry only, reformatted
                                // by GetApexOneDefinitionFileAndDate. No file timestamp is
                                // involved.
                                GetApexOneDefinitionFileAndDate(out avFileDefinition,
                                    out avFileDefinitionDate);
                                string defVer = string.Empty;
                                // On a 64-bit OS the uninstall entry is read from the WOW6432Node
                                // view.
                                if (_operatingSystemUtils.IsWow64())
                                {
                                    defVer = _registryUtils.GetRegistryValueHKLMToString(
                                        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\ApexOneNT",
                                        "DisplayVersion");
                                }
                                else
                                {
                                    defVer = _registryUtils.GetRegistryValueHKLMToString(
                                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ApexOneNT",
                                        "DisplayVersion");
                                }

                                // An empty DisplayVersion leaves the detected version as it was.
                                if (defVer.Length > 0)
                                {
                                    product.Version = avVersion = defVer;
                                }

                                break;
                            }
                        case "SymantecAV12":
                            {
                                // The base from Constants.GetAppdataPath is joined with a leading
                                // backslash.
                                string defPath = Constants.GetAppdataPath() + @"\Symantec\Symantec Endpoint Protection\CurrentVersion\Data\Definitions\VirusDefs\definfo.dat";
                                // The VirusDefs definfo.dat is preferred, then SDSDefs. If neither
                                // exists, both values stay empty.
                                if (!File.Exists(defPath))
                                {
                                    defPath = Constants.GetAppdataPath() + @"\Symantec\Symantec Endpoint Protection\CurrentVersion\Data\Definitions\SDSDefs\definfo.dat";
                                }
                                if (!File.Exists(defPath))
                                {
                                    break;
                                }
                                // The name comes from CurDefs. The date is the file timestamp, or
                                // the CurDefs date when that timestamp is empty.
                                avFileDefinition = ParseDefinitionfileSymantecAV(defPath);
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(defPath);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    // If CurDefs was not found, the name is "" and Substring(0, 8)
                                    // throws. Both values then end empty.
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avFileDefinition.Substring(0, 8), "yyyyMMdd");
                                }
                                break;
                            }
                        // Two stacked labels share one body. action is tested near the end to tell
                        // the brands apart.
                        case "TrellixEPS10":
                        case "McAfeeEPS10":
                            {
                                // Newest subfolder of the engine content directory. If there is
                                // none, the date and version come from the Exploit Prevention
                                // manifest beside the reporting executable. CMajor from the
                                // registry is the last resort for the name, but no date is derived
                                // from it.
                                string defPath = GetMcAfeeEPSDefinitionPath();
                                if (!string.IsNullOrWhiteSpace(defPath))
                                {
                                    // The newest content subfolder's own timestamp becomes the
                                    // date.
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(defPath);
                                    int start = defPath.LastIndexOf('\\');
                                    if (start > 0)
                                    {
                                        // Example: C:\X\med\ABC gives the name ABC. A path with no
                                        // backslash after the first character leaves the name
                                        // empty.
                                        avFileDefinition = defPath.Substring(start + 1);
                                    }
                                }
                                else
                                {
                                    // The fallback reads mambo.xml next to ReportingPath, not
                                    // ExePath; see GetMcAfeeExploitPreventionVersionAndDate.
                                    GetMcAfeeExploitPreventionVersionAndDate(product.ReportingPath, out avFileDefinition, out avFileDefinitionDate);
                                }
                                if (string.IsNullOrWhiteSpace(avFileDefinition))
                                {
                                    // Only the name is filled here. A result can therefore carry
                                    // CMajor with an empty date, and InnerErrorCode then stays
                                    // unchanged.
                                    avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\McAfee\Endpoint\AV\AVCM", "CMajor");
                                }
                                // One branch serves both brands. The product name is rewritten to
                                // the Threat Prevention name of the brand in action.
                                if (string.Equals(action, "McAfeeEPS10"))
                                {
                                    // string.Equals with two strings is ordinal and
                                    // case-sensitive, like the switch labels. Any action other
                                    // than McAfeeEPS10 reaching this body gets the other name.
                                    product.Name = "McAfee Endpoint Security Threat Prevention";
                                    break;
                                }
                                product.Name = "Trellix Endpoint Security Threat Prevention";
                                break;
                            }
                        // Fixed name vet.dat under the Engine path. The date is that file's
                        // timestamp.
                        case "eTrustITM8.1":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\ComputerAssociates\ScanEngine\Path", "Engine") + @"\vet.dat";
                                avFileDefinition = "vet.dat";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                break;
                            }
                        case "CROWDSTRIKE3":
                            {
                                _logger.Log(LogLevel.Trace, string.Format("Crowdstrike 3/4 does not have local definition date."));
                                // Only the Status value is reported, as text after a fixed prefix.
                                // No date is read, so DefDate stays empty.
                                var regPath = @"Software\CrowdStrike\Falcon";
                                // The "Status=" prefix makes this string non-empty even when the
                                // registry value is empty. needsError is therefore always set in
                                // this branch.
                                avFileDefinition = "Status=" + _registryUtils.GetRegistryValueHKLMToString(regPath, "Status");
                                if (avFileDefinition != string.Empty)
                                {
                                    needsError = true;
                                }
                                break;
                            }
                        case "CROWDSTRIKE6":
                            {
                                _logger.Log(LogLevel.Trace,
                                    string.Format("Crowdstrike 6+ does not have local definition signature."));
                                // Only the name and publisher match patterns change. No definition
                                // data is read for this version range.
                                product.NameMatchRegex = "CrowdStrike";
                                product.PublisherMatchRegex = "CrowdStrike";
                                // needsError is set unconditionally, so this branch always sets
                                // the status code, with empty definition values.
                                needsError = true;

                                break;
                            }
                        case "McAfeeVSE8.7.0":
                            {
                                string regPath18 = "Software\\McAfee\\AVEngine";
                                // DAT names the folder that holds avvscan.dat. An empty value
                                // skips the file timestamp and goes straight to the registry date.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath18, "DAT");
                                if (avExtraFileInfo.Length > 0)
                                {
                                    // DAT may or may not end in a backslash, so one is added
                                    // before the file name.
                                    if (avExtraFileInfo[avExtraFileInfo.Length - 1] != '\\')
                                    {
                                        avExtraFileInfo += "\\";
                                    }
                                    avExtraFileInfo += "avvscan.dat";
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                }
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    // Convert.ToDateTime parses AVDatDate with the current
                                    // culture. An empty or unparsable value throws, and the outer
                                    // catch then skips the avvscan.dat-version assignment below.
                                    DateTime dt2 = Convert.ToDateTime(_registryUtils.GetRegistryValueHKLMToString(regPath18, "AVDatDate"));
                                    // Convert.ToDateTime gives a DateTime of unspecified kind,
                                    // which ToUniversalTime treats as local time.
                                    DateTime dtu2 = dt2.ToUniversalTime();
                                    CultureInfo provider2 = new CultureInfo("en-US");
                                    // The parsed local time is converted to UTC and formatted
                                    // invariantly as yyyy-MM-ddTHH:mm:ss.
                                    avFileDefinitionDate = dtu2.ToString(DateTimeString, provider2);
                                }
                                // AVDatVersion is appended after a fixed label. An empty registry
                                // value still gives the non-empty name "avvscan.dat-version ",
                                // which counts toward the status code.
                                avFileDefinition = "avvscan.dat-version " + _registryUtils.GetRegistryValueHKLMToString(regPath18, "AVDatVersion");
                                break;
                            }
                        // AVP7 environment key with the common recipe: last UpdateRoot segment,
                        // file timestamp, then the ddMMyyyy fallback.
                        case "KasperskyAV7.0":
                            {
                                string regPath7 = "Software\\KasperskyLab\\protected\\AVP7\\environment";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath7, "UpdateRoot");
                                int start = avExtraFileInfo.LastIndexOf('/') + 1;
                                avFileDefinition = avExtraFileInfo.Substring(start);
                                path = _registryUtils.GetRegistryValueHKLMToString(regPath7, "DataRoot") + "\\Data\\" + avFileDefinition;
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    string avContentInfo = ParseDefinitionFileForUpdateDateKAV(path);
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avContentInfo.Substring(0, avContentInfo.IndexOf(' ')), "ddMMyyyy");
                                }
                                break;
                            }
                        // KES8 environment key with the same recipe as KasperskyAV7.0.
                        case "KasperskyES8.0":
                            {
                                string regPath8 = "Software\\KasperskyLab\\protected\\KES8\\environment";
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath8, "UpdateRoot");
                                int start = avExtraFileInfo.LastIndexOf('/') + 1;
                                avFileDefinition = avExtraFileInfo.Substring(start);
                                path = _registryUtils.GetRegistryValueHKLMToString(regPath8, "DataRoot") + "\\Data\\" + avFileDefinition;
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    string avContentInfo = ParseDefinitionFileForUpdateDateKAV(path);
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avContentInfo.Substring(0, avContentInfo.IndexOf(' ')), "ddMMyyyy");
                                }
                                break;
                            }
                        case "TrendMicroIS15":
                            {
                                // InstallDir is kept twice. ApplicationPath is extended below,
                                // while regPathAMSP keeps the root for the fallback scan.
                                string ApplicationPath = _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\AMSP", "InstallDir");
                                string regPathAMSP = ApplicationPath;
                                // The AMSP Version value is used as a folder name in the path, not
                                // as the product's version.
                                string AVEnginePath = _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\AMSP", "Version");
                                // VirusScanEngineVersion names the innermost folder where the
                                // pattern files are expected.
                                string avEngine = _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\UniClient\1700\Scan", "VirusScanEngineVersion");
                                // InstallDir must end in a backslash, because "module\10000\…" is
                                // appended directly.
                                if (ApplicationPath.Length <= 0)
                                {
                                    break;
                                }
                                // The expected location is InstallDir\module\10000\<AMSP
                                // version>\<engine version>. When no pattern file is found there,
                                // every subfolder of the AMSP version folder is tried with the
                                // same engine folder name, and the first one that yields a file
                                // wins.
                                ApplicationPath = ApplicationPath + @"module\10000\" + AVEnginePath + @"\" + avEngine;
                                // Example: InstallDir C:\T\, Version 1.0 and engine 2.0 give
                                // C:\T\module\10000\1.0\2.0. false makes the helper use that
                                // string itself as the folder.
                                avFileDefinition = GetTrendMicroDefinitionFile(ApplicationPath, false);
                                if (avFileDefinition == string.Empty)
                                {
                                    // Directory.GetDirectories throws if the AMSP version folder
                                    // does not exist. The outer catch then ends the branch with
                                    // both values empty.
                                    string[] dirs = Directory.GetDirectories(regPathAMSP + @"module\10000\" + AVEnginePath);
                                    foreach (string dir in dirs)
                                    {
                                        string ApplicationPathTemp = dir + @"\" + avEngine;
                                        avFileDefinition = GetTrendMicroDefinitionFile(ApplicationPathTemp, false);
                                        if (avFileDefinition != string.Empty)
                                        {
                                            ApplicationPath = ApplicationPathTemp;
                                            break;
                                        }
                                    }
                                }
                                // When no folder yields a pattern file, the name is empty, and the
                                // path passed here ends in a backslash with no file name.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(ApplicationPath + @"\" + avFileDefinition);
                                break;
                            }
                        case "McAfee16":
                            {
                                string regPath18 = @"SOFTWARE\McAfee\VirusScan\InstallSettings\Substitute";
                                // ContentVersion is reported as the definition name and also names
                                // the folder searched below.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regPath18, "ContentVersion");

                                // CommonProgramFiles expands to the x86 folder in a 32-bit process
                                // on a 64-bit OS, which is why the second try removes " (x86)".
                                avExtraFileInfo = Environment.GetEnvironmentVariable("CommonProgramFiles") + @"\McAfee\AMContent\content\amcore\update\" + avFileDefinition;
                                // The folder named after ContentVersion is looked for under
                                // CommonProgramFiles, and then under the native path with " (x86)"
                                // removed.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(avExtraFileInfo);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(avExtraFileInfo.Replace(" (x86)", ""));
                                }
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    // The registry date is tried as M/d/yyyy first, then as
                                    // d/M/yyyy, because its day and month order is not fixed. A
                                    // string valid in both orders, such as 3/4/…, is always read
                                    // month-first.
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(_registryUtils.GetRegistryValueHKLMToString(regPath18, "date"), "M/d/yyyy");
                                }
                                if (avFileDefinitionDate != string.Empty)
                                {
                                    break;
                                }
                                // This second pattern catches dates such as 25/3/2021, whose first
                                // field cannot be a month.
                                avFileDefinitionDate = _avUtils.ConvertStringToUTC(_registryUtils.GetRegistryValueHKLMToString(regPath18, "date"), "d/M/yyyy");
                                break;
                            }
                        case "FPROT6.0":
                            {
                                // Common AppData from the Shell Folders key locates antivir.def.
                                // The definition name is fixed.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Common AppData") + @"\FRISK Software\F-PROT Antivirus for Windows\antivir.def";
                                avFileDefinition = "antivir.def";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                // Two uninstall entries are tried in order. The first non-empty
                                // DisplayVersion replaces the product version.
                                string avVersion2 = _registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{E58B329B-FB28-4874-90DE-0D7CB2709267}", "DisplayVersion");
                                if (avVersion2.Length == 0)
                                {
                                    avVersion2 = _registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{D0C17D81-D40D-4C23-B8FA-95E817D0B7BE}", "DisplayVersion");
                                }
                                if (avVersion2.Length <= 0)
                                {
                                    break;
                                }
                                product.Version = avVersion = avVersion2;
                                break;
                            }
                        case "LANDesk9":
                            {
                                // The location of the definition XML is read from a KasperskyLab
                                // SDK key. DefTime is copied verbatim as the definition name; only
                                // the file timestamp is used as the date.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\KasperskyLab\sdk\avp8\environment", "Bases");
                                avExtraFileInfo += @"\LdBasesInfo.xml";
                                if (File.Exists(avExtraFileInfo))
                                {
                                    // The XML is read as plain text and searched for the tags by
                                    // string. It is not parsed as XML.
                                    string sItem2 = File.ReadAllText(avExtraFileInfo);
                                    int index9 = sItem2.IndexOf("<DefTime>");
                                    if (-1 != index9)
                                    {
                                        // sItemTmpDef starts right after the opening tag, and the
                                        // closing tag bounds the value. For example
                                        // "<DefTime>X</DefTime>" yields X.
                                        string sItemTmpDef = sItem2.Substring(index9 + "<DefTime>".Length);
                                        int index10 = sItemTmpDef.IndexOf("</DefTime>");
                                        if (-1 != index10)
                                        {
                                            avFileDefinition = sItemTmpDef.Substring(0, index10);
                                        }
                                    }
                                    // The timestamp is read whenever the file exists, whether or
                                    // not a DefTime value was found.
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                }
                                break;
                            }
                        case "CHISAV18":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\Chili Antivirus\Chili Antivirus Threat Scanner", "EnginesFolder");
                                path = GetChiliAVDefPath(avExtraFileInfo);
                                // An empty path means no update.txt was found, and both values
                                // stay empty.
                                if (!(path != string.Empty))
                                {
                                    break;
                                }
                                // update.txt is reopened for each key looked up: up to three times
                                // in this branch.
                                string str2 = ParseDefinitionFileForChiliAV(path, "Update time GMT: ");
                                if (str2 != string.Empty)
                                {
                                    // "Update time GMT" holds Unix seconds and is added to
                                    // 1970-01-01 00:00:00. For example, 86400 gives exactly one
                                    // day later. Values beyond Int32 throw in Convert.ToInt32 and
                                    // end the branch through the outer catch.
                                    int defInt = Convert.ToInt32(str2);
                                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
                                    dt = dt.AddSeconds(System.Convert.ToDouble(defInt.ToString()));
                                    IFormatProvider culture3 = new CultureInfo("en-US");
                                    avFileDefinitionDate = dt.ToString(DateTimeString, culture3);
                                }
                                // The free-form "Update time" line is used verbatim only when no
                                // GMT value was found.
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    avFileDefinitionDate = ParseDefinitionFileForChiliAV(path, "Update time: ");
                                }
                                // The signature number is read last and regardless of which date
                                // source succeeded.
                                avFileDefinition = ParseDefinitionFileForChiliAV(path, "Signature number: ");
                                break;
                            }
                        case "CERBERAV":
                            {
                                GetCerberAVClientDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        // Same update.txt layout and parsing as CHISAV18, found through a
                        // different registry key.
                        case "MYSCAV18":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\MYSecurityCenter\MYSecurityCenter Threat Scanner", "EnginesFolder");
                                path = GetChiliAVDefPath(avExtraFileInfo);
                                if (!(path != string.Empty))
                                {
                                    break;
                                }
                                string updateTime = ParseDefinitionFileForChiliAV(path, "Update time GMT: ");
                                if (updateTime != string.Empty)
                                {
                                    int defInt = Convert.ToInt32(updateTime);
                                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
                                    dt = dt.AddSeconds(System.Convert.ToDouble(defInt.ToString()));
                                    IFormatProvider culture = new CultureInfo("en-US");
                                    avFileDefinitionDate = dt.ToString(DateTimeString, culture);
                                }
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    avFileDefinitionDate = ParseDefinitionFileForChiliAV(path, "Update time: ");
                                }
                                avFileDefinition = ParseDefinitionFileForChiliAV(path, "Signature number: ");
                                break;
                            }
                        case "BIGFIXAV":
                            {
                                // BIGFIXAV reads definitions only when the reporting executable
                                // path contains "Trend Micro". In that case it uses the OfficeScan
                                // registry layout.
                                if (!avFile.Contains("Trend Micro"))
                                {
                                    break;
                                }
                                // Same recipe as TrendMicroOS10.0, but without the DisplayVersion
                                // update.
                                avFileDefinition = GetTrendMicroDefinitionFile(@"Software\TrendMicro\PC-cillinNTCorp\CurrentVersion", true);
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(_registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\PC-cillinNTCorp\CurrentVersion", "Application Path") + avFileDefinition);
                                break;
                            }
                        case "SophosAV7.6":
                            {
                                // Path must end in a backslash because vvf.xml is appended
                                // directly.
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString("Software\\Sophos\\SAVService\\Application", "Path") + "vvf.xml";
                                // ParseDefinitionFileEngineSophos throws if vvf.xml is missing.
                                // The outer catch then leaves both values empty.
                                string sItem4 = ParseDefinitionFileEngineSophos(avExtraFileInfo);
                                // The value starts one character past "VirusData Version=", which
                                // skips the opening quote. The value runs up to the next double
                                // quote.
                                int index13 = sItem4.IndexOf("VirusData Version=");
                                if (-1 != index13)
                                {
                                    // Example: for VirusData Version="5.80", the substring starts
                                    // at 5, and the name becomes 5.80.
                                    string sItemTmpDef2 = sItem4.Substring(index13 + "VirusData Version=".Length + 1);
                                    // If no closing quote follows, IndexOf returns -1 and
                                    // Substring throws into the outer catch.
                                    avFileDefinition = sItemTmpDef2.Substring(0, sItemTmpDef2.IndexOf('"'));
                                }
                                // The AutoUpdate LastUpdateTime DWORD is the preferred date. The
                                // date attribute in vvf.xml is parsed as yyyy-M-d only when that
                                // is empty.
                                avFileDefinitionDate = _registryUtils.ConvertDWORDValueToDateUTC("Software\\Sophos\\AutoUpdate\\UpdateStatus", "LastUpdateTime");
                                if (!(avFileDefinitionDate == string.Empty))
                                {
                                    break;
                                }
                                int index14 = sItem4.IndexOf("date=");
                                if (-1 == index14)
                                {
                                    break;
                                }
                                // The first "date=" anywhere in the element text is used. For
                                // example date="2021-3-5" gives 2021-3-5, which yyyy-M-d reads as
                                // 5 March 2021.
                                string sItemTmpDef3 = sItem4.Substring(index14 + "date=".Length + 1);
                                avFileDefinitionDate = _avUtils.ConvertStringToUTC(sItemTmpDef3.Substring(0, sItemTmpDef3.IndexOf('"')), "yyyy-M-d");
                                break;
                            }
                        case "PandaIS15.0":
                            {
                                string panadaAvPath = _registryUtils.GetRegistryValueHKLMToString(@"Software\Panda Software\Panda Antivirus Platinum", "PATH");
                                // The PATH value must end in a backslash for pav.sig to resolve.
                                // The LastUpdate registry string is used verbatim as the fallback
                                // date.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(panadaAvPath + @"pav.sig");
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    avFileDefinitionDate = _registryUtils.GetRegistryValueHKLMToString(@"Software\Panda Software\Panda Antivirus Platinum", "LastUpdate");
                                }
                                // The name is fixed and set last. An exception earlier in the
                                // branch therefore leaves it empty.
                                avFileDefinition = "pav.sig";
                                break;
                            }
                        case "MSSecEss2.0":
                            {
                                string regPath33 = @"Software\Microsoft\Microsoft Antimalware\Signature Updates";
                                string avUpdatesPath = _registryUtils.GetRegistryValueHKLMToString(regPath33, "SignatureLocation");
                                // The timestamp of mpavdlta.vdm is preferred.
                                // SignaturesLastUpdated is a Windows FILETIME (100 ns ticks since
                                // 1601), converted to local time and then to UTC. Zero means
                                // absent.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avUpdatesPath + @"\mpavdlta.vdm");
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    long fileDate = _registryUtils.GetRegistryValueHKLMInt64(regPath33, "SignaturesLastUpdated");
                                    if (fileDate != 0)
                                    {
                                        DateTime dt_lastupdate = System.DateTime.FromFileTime(fileDate);
                                        DateTime dtu = dt_lastupdate.ToUniversalTime();
                                        CultureInfo provider = new CultureInfo("en-US");
                                        avFileDefinitionDate = dtu.ToString(DateTimeString, provider);
                                    }
                                }
                                // AVSignatureVersion is read whichever date source succeeded,
                                // including when both gave nothing.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regPath33, "AVSignatureVersion");
                                break;
                            }
                        // Same recipe as TrendMicroOS10.0 under the PC-cillin key. Application
                        // Path again has to end in a backslash.
                        case "TrendIS17.5":
                            {
                                avFileDefinition = GetTrendMicroDefinitionFile(@"Software\TrendMicro\PC-cillin", true);
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(_registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\PC-cillin", "Application Path") + avFileDefinition);
                                break;
                            }
                        // Fixed AVP15.0.1 key with the common recipe. GetKasperskyDefInfo builds
                        // this same key name when it is given "15.0.1".
                        case "KasperskyAV15.0.1":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\KasperskyLab\AVP15.0.1\environment", "UpdateRoot");
                                int start = avExtraFileInfo.LastIndexOf('/') + 1;
                                avFileDefinition = avExtraFileInfo.Substring(start);
                                path = _registryUtils.GetRegistryValueHKLMToString(@"Software\KasperskyLab\AVP15.0.1\environment", "DataRoot") + "\\Data\\" + avFileDefinition;
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    string avContentInfo = ParseDefinitionFileForUpdateDateKAV(path);
                                    avFileDefinitionDate = _avUtils.ConvertStringToUTC(avContentInfo.Substring(0, avContentInfo.IndexOf(' ')), "ddMMyyyy");
                                }
                                break;
                            }
                        case "BitDefenderAV13.0":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString("Software\\BitDefender\\BitDefender Threat Scanner", "EnginesFolder");
                                // Unlike GetChiliAVDefPath, an empty EnginesFolder falls back to a
                                // ThreatScanner folder under Program Files.
                                path = GetBitDefenderdefPath(avExtraFileInfo);
                                if (!(path != string.Empty))
                                {
                                    break;
                                }
                                // Same GMT-seconds conversion as CHISAV18. For example 1614902400
                                // gives 2021-03-05T00:00:00.
                                string str3 = ParseDefinitionFileForBitDefender(path, "Update time GMT: ");
                                if (str3 != string.Empty)
                                {
                                    int defInt2 = Convert.ToInt32(str3);
                                    DateTime dt2 = new DateTime(1970, 1, 1, 0, 0, 0);
                                    dt2 = dt2.AddSeconds(Convert.ToDouble(defInt2.ToString()));
                                    IFormatProvider culture4 = new CultureInfo("en-US");
                                    avFileDefinitionDate = dt2.ToString(DateTimeString, culture4);
                                }
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    avFileDefinitionDate = ParseDefinitionFileForBitDefender(path, "Update time: ");
                                }
                                avFileDefinition = ParseDefinitionFileForBitDefender(path, "Signature number: ");
                                break;
                            }
                        // Fixed name vet.dat under the core folder of the am Path value. The date
                        // is its timestamp.
                        case "CAIS6.0":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\ComputerAssociates\eTrust Suite Personal\am", "Path") + @"\core\vet.dat";
                                avFileDefinition = "vet.dat";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                break;
                            }
                        // The timestamp of Download\norman.ndf under RootPath is the date, and the
                        // name is fixed.
                        case "Norman8":
                            {
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\Norman Data Defense Systems", "RootPath");
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + @"\Download\norman.ndf");
                                avFileDefinition = "norman.ndf";
                                break;
                            }
                        case "Avira12":
                            {
                                string regPath32 = @"Software\Avira\AntiVir Desktop";
                                // "AntiVir Desktop" is tried first and then "Antivirus" for both
                                // the path and VdfVersion. If both give no version, the Security
                                // key is used instead, and the date becomes that key's last-write
                                // time in the 64-bit registry view.
                                string AVPath = _registryUtils.GetRegistryValueHKLMToString(regPath32, "Path");
                                if (AVPath.Length == 0)
                                {
                                    // Replace swaps one path segment, so the second try reads
                                    // Software\Avira\Antivirus.
                                    AVPath = _registryUtils.GetRegistryValueHKLMToString(regPath32.Replace("AntiVir Desktop", "Antivirus"), "Path");
                                }
                                // aevdf.dat under whichever Path was found gives the date, even
                                // when VdfVersion comes from the other key.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(AVPath + @"\aevdf.dat");
                                // VdfVersion is looked up separately from Path, so the two values
                                // can come from different keys.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regPath32, "VdfVersion");
                                if (avFileDefinition.Length == 0)
                                {
                                    avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regPath32.Replace("AntiVir Desktop", "Antivirus"), "VdfVersion");
                                }
                                if (!string.IsNullOrWhiteSpace(avFileDefinition))
                                {
                                    break;
                                }
                                string securityRegPath = @"Software\Avira\Security\Antivirus";
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(securityRegPath, "EppVdfVersion");
                                // Returns null when the last-write time is unavailable. The date
                                // from aevdf.dat, if any, is then kept.
                                DateTime? lastWriteTime = RegistryExtensions.GetRegistryKeyLastModifiedDate(RegistryHive.LocalMachine, RegistryHiveType.Registry64, securityRegPath);
                                if (lastWriteTime.HasValue)
                                {
                                    CultureInfo provider = new CultureInfo("en-US");
                                    // Formatted with DateTimeString, but no ToUniversalTime
                                    // conversion is applied here.
                                    avFileDefinitionDate = lastWriteTime.Value.ToString(DateTimeString, provider);
                                }
                                break;
                            }
                        // Both values come from the same AvUpdateDate line of config.ini. A
                        // missing file throws in the date helper, so neither value is set.
                        case "BaiduAV":
                            {
                                avFileDefinitionDate = GetBaiduAVdefinitionDate();
                                avFileDefinition = GetBaiduAVDefinitionVersion();
                                break;
                            }
                        case "WebRSA8":
                            {
                                string webrootDefFile = GetWebrootDefinitionFile();
                                // Newest db*.db file in WRData. Without one, the UpdateTime DWORD
                                // is used both as the raw definition value and, converted, as the
                                // date.
                                int start6 = webrootDefFile.LastIndexOf('\\');
                                // -1 also covers an empty result from GetWebrootDefinitionFile.
                                if (-1 == start6)
                                {
                                    avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\WRData\Status", "UpdateTime");
                                    avFileDefinitionDate = _registryUtils.ConvertDWORDValueToDateUTC(@"Software\WRData\Status", "UpdateTime");
                                    break;
                                }
                                // Example: C:\X\WRData\db2.db gives the name db2.db.
                                avFileDefinition = webrootDefFile.Substring(start6 + 1);
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(webrootDefFile);
                                break;
                            }
                        // Version from the uninstall DisplayVersion. The definition and date come
                        // from Database key values whose names start with #.
                        case "VexAVP7":
                            {
                                string avExtraFileInfo9 = _registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\winprof", "DisplayVersion");
                                if (avExtraFileInfo9.Length > 0)
                                {
                                    product.Version = avVersion = avExtraFileInfo9;
                                }
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\Central Command\Professional\Components\VDB\Database", "#versionstr");
                                avFileDefinitionDate = _registryUtils.ConvertDWORDValueToDateUTC(@"Software\Central Command\Professional\Components\VDB\Database", "#date");
                                break;
                            }
                        case "eScanAV":
                            {
                                // The file is read as plain lines of "key: value" text, not parsed
                                // as JSON.
                                string avJson = Constants.GetAppdataPath() + @"\MicroWorld\eScanBD\plugins\update.txt";
                                if (File.Exists(avJson))
                                {
                                    string[] lines = File.ReadAllLines(avJson);
                                    int lineCount = lines.Length;
                                    for (int i = 0; i < lineCount; ++i)
                                    {
                                        // The match ignores case under the current culture.
                                        int index10 = lines[i].IndexOf("Signature number: ", StringComparison.CurrentCultureIgnoreCase);
                                        if (-1 != index10)
                                        {
                                            // The prefix is cut by length from the line start, so
                                            // the key must begin the line. A later matching line
                                            // overwrites an earlier one.
                                            avFileDefinition = lines[i].Substring("Signature number: ".Length);
                                        }
                                        index10 = lines[i].IndexOf("Update Time GMT: ", StringComparison.CurrentCultureIgnoreCase);
                                        if (-1 != index10)
                                        {
                                            // The epoch-seconds line must be a plain integer,
                                            // because int.Parse throws on anything else. Zero or
                                            // negative values leave the date empty.
                                            int rDefTime = int.Parse(lines[i].Substring("Update Time GMT: ".Length));
                                            if (rDefTime > 0)
                                            {
                                                DateTime dt = new System.DateTime(1970, 1, 1, 0, 0, 0);
                                                dt = dt.AddSeconds(System.Convert.ToDouble(rDefTime.ToString()));
                                                IFormatProvider culture3 = new CultureInfo("en-US");
                                                avFileDefinitionDate = dt.ToString(DateTimeString, culture3);
                                            }
                                        }
                                    }
                                }
                                // This version cleanup runs even when update.txt is missing.
                                product.Version = avVersion = avVersion.Replace(" ", "");
                                break;
                            }
                        case "VIPREAV":
                            {
                                // GetVIPREAVDefinition returns the first line of DefVer.txt, or ""
                                // when the file is missing.
                                string defVerContent = GetVIPREAVDefinition();
                                // DefVer.txt's first line is "<definition>,<date>". With no comma
                                // there is nothing to split, and both values stay empty.
                                string[] words = defVerContent.Split(',');
                                if (words.Length <= 1)
                                {
                                    break;
                                }
                                // Example: "12345,2021-03-05" gives the name 12345 and the date
                                // 2021-03-05, kept as text. Any fields after the second are
                                // ignored.
                                avFileDefinitionDate = words[1].Trim();
                                avFileDefinition = words[0];
                                break;
                            }
                        // Spaces are removed from the version before the lookup; see
                        // GetImmunetAVDefinition.
                        case "IMMUNET":
                            {
                                product.Version = avVersion = avVersion.Replace(" ", "");
                                GetImmunetAVDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        // Spaces are removed from the version before the lookup; see
                        // GetHauriAVDefinition.
                        case "VIROBOT":
                            {
                                product.Version = avVersion = avVersion.Replace(" ", "");
                                GetHauriAVDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "PandaNano4":
                            {
                                // The Setup "Normal" value replaces the product version when
                                // present. The definitions are the newest non-"News" folder under
                                // the Nano download folder.
                                avVersion = _registryUtils.GetRegistryValueHKLMToString(@"Software\Panda Software\Setup", "Normal");
                                // avVersion was overwritten even when Normal is empty, but
                                // product.Version changes only for a non-blank value.
                                if (!string.IsNullOrWhiteSpace(avVersion))
                                {
                                    product.Version = avVersion;
                                }
                                avExtraFileInfo = GetPandaDefinition();
                                avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(avExtraFileInfo);
                                int start = avExtraFileInfo.LastIndexOf('\\');
                                // start <= 0 covers an empty result from GetPandaDefinition and a
                                // path that starts with its only backslash.
                                if (start <= 0)
                                {
                                    break;
                                }
                                avFileDefinition = avExtraFileInfo.Substring(start + 1);
                                break;
                            }
                        case "F-SecCS9.0":
                            {
                                // Both values are passed by ref, so anything the log parser leaves
                                // unset keeps the empty initial value.
                                ParseUpdateLogFileFSecure(ref avFileDefinition, ref avFileDefinitionDate);
                                // CurrentVersionEx replaces the product version when non-empty. It
                                // is read after the log parse, so a throw here still keeps the
                                // parsed values.
                                string currentVersion = _registryUtils.GetRegistryValueHKLMToString(@"Software\Data Fellows\F-Secure\Anti-Virus", "CurrentVersionEx");
                                if (currentVersion.Length <= 0)
                                {
                                    break;
                                }
                                product.Version = avVersion = currentVersion;
                                break;
                            }
                        case "WinDef4.0":
                            {
                                // Same signature-file and AVSignatureVersion recipe as MSSecEss2.0
                                // under the Windows Defender key, but without the FILETIME
                                // fallback.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(_registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows Defender\Signature Updates", "SignatureLocation") + @"\mpavdlta.vdm");
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\Microsoft\Windows Defender\Signature Updates", "AVSignatureVersion");
                                // The newest Platform subfolder by last-write time is taken as the
                                // current engine. An empty Platform folder gives null, and the
                                // existence check below then fails.
                                DirectoryInfo platformDir = _fileSystemUtils.EnumerateDirectories(@"C:\ProgramData\Microsoft\Windows Defender\Platform", false)
                                    .ToList()
                                    .OrderByDescending(dir => dir.LastWriteTime)
                                    .FirstOrDefault();
                                // The Platform folder path is written with a fixed drive letter. A
                                // missing or empty folder ends the branch with the version
                                // unchanged.
                                if (!_fileSystemUtils.DirectoryExists(platformDir?.FullName))
                                {
                                    break;
                                }
                                string engineFile = Path.Combine(platformDir.FullName, "MsMpEng.exe");
                                if (_fileSystemUtils.FileExists(engineFile))
                                {
                                    // The product version comes from MsMpEng.exe in that folder,
                                    // and InstallPath is pointed at the folder even when the file
                                    // is missing.
                                    product.Version = _avUtils.GetFileInfo(engineFile, "ProductVersion");
                                }
                                else
                                {
                                    _logger.Log(LogLevel.Error, "VirusDefDateAndFile: Cannot obtain updated windows defender version due to missing file: " + platformDir.FullName + "\\MsMpEng.exe");
                                }
                                // InstallPath is set only after the existence check passed, so it
                                // names an existing Platform subfolder at the time of the check.
                                product.InstallPath = platformDir.FullName;
                                break;
                            }
                        case "ITBRAINAV":
                            {
                                GetITBrainAVDetails(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        // Only a date is produced. The name stays empty, so InnerErrorCode is left
                        // unchanged.
                        case "CYLANCEAV":
                            {
                                GetCylanceAVDetails(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "AVG":
                        case "avast7":
                            {
                                string programFolder = "";
                                // The same aswdefs.ini layout serves both keys. Only the registry
                                // key for ProgramFolder differs.
                                if (action == "avast7")
                                {
                                    programFolder = _registryUtils.GetRegistryValueHKLMToString(@"Software\AVAST Software\Avast", "ProgramFolder");
                                }
                                else
                                {
                                    programFolder = _registryUtils.GetRegistryValueHKLMToString(@"Software\AVG\Antivirus", "ProgramFolder");
                                }
                                // ProgramFolder is joined with a leading backslash.
                                string defsIniPath = programFolder + @"\defs\aswdefs.ini";
                                if (!File.Exists(defsIniPath))
                                {
                                    break;
                                }
                                // The timestamp is read before the lines, so it is kept even if
                                // reading the content then fails.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(defsIniPath);
                                string[] lines = File.ReadAllLines(defsIniPath);
                                int lineCount = lines.Length;
                                for (int i = 0; i < lineCount; ++i)
                                {
                                    // The first "Latest=" line, matched ignoring case, holds the
                                    // definition version. The date is the ini file's own
                                    // timestamp.
                                    int index = lines[i].IndexOf("Latest=", StringComparison.CurrentCultureIgnoreCase);
                                    if (-1 != index)
                                    {
                                        // The value after the key is kept whole. For example
                                        // "Latest=21030504" yields 21030504, and the key may
                                        // appear anywhere in the line.
                                        avFileDefinition = lines[i].Substring(index + "Latest=".Length);
                                        break;
                                    }
                                }
                                break;
                            }
                        case "CB3":
                            {
                                // Read from the service's key under SYSTEM, not SOFTWARE.
                                string value = _registryUtils.GetRegistryValueHKLMToString(@"SYSTEM\CurrentControlSet\Services\CbDefense\Scanner", "SnapEngineVersion");
                                // SnapEngineVersion is colon-separated and needs at least four
                                // parts. The third carries a "vdf." prefix and the fourth a
                                // "vdfdate." prefix followed by yyyyMMdd, which is reformatted
                                // with dashes as yyyy-MM-dd. Substring(6) keeps everything after
                                // the month.
                                string[] split = value.Split(':');
                                if (split.Length >= 4)
                                {
                                    // Splitting on "vdf." with RemoveEmptyEntries drops the empty
                                    // part before the prefix, so "vdf.8.18.1" gives "8.18.1".
                                    avFileDefinition = split[2].Split(new string[] { "vdf." }, StringSplitOptions.RemoveEmptyEntries)[0];
                                    string avFileDefinitionDateTemp = split[3].Split(new string[] { "vdfdate." }, StringSplitOptions.RemoveEmptyEntries)[0].ToString();
                                    // Example: vdfdate.20210305 gives 20210305 and then
                                    // 2021-03-05. A date part shorter than 6 characters throws
                                    // into the outer catch after the name was set.
                                    avFileDefinitionDate = avFileDefinitionDateTemp.Substring(0, 4) + "-" + avFileDefinitionDateTemp.Substring(4, 2) + "-" + avFileDefinitionDateTemp.Substring(6);
                                }
                                break;
                            }
                        case "LSSSA6":
                            {
                                // When the registry has no version, the file name stands in as the
                                // definition. The date always comes from the Unix time in "Last
                                // Complete Update".
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\Lightspeed Systems\SecurityAgent", "Last Virus Update Version");
                                if (avFileDefinition.Length == 0)
                                {
                                    avFileDefinition = "virussignatures.xml";
                                }
                                avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(@"Software\Lightspeed Systems\SecurityAgent", "Last Complete Update");
                                // The conversion and its output format come from
                                // UnixTimeToDateTime. An empty registry value is passed to it as
                                // is.
                                avFileDefinitionDate = _avUtils.UnixTimeToDateTime(avExtraFileInfo);
                                break;
                            }
                        case "CISCO6":
                            {
                                // GetCiscoVirusDefinitions logs its own failures, so the version
                                // cleanup below still runs.
                                GetCiscoVirusDefinitions(out avFileDefinition, out avFileDefinitionDate);
                                product.Version = avVersion = avVersion.Replace(" ", "");
                                break;
                            }
                        case "CISCO8":
                            {
                                // See GetCisco8PluginFolder. The folder is found relative to
                                // ExePath.
                                string value = GetCisco8PluginFolder(product.ExePath);
                                if (string.IsNullOrWhiteSpace(value))
                                {
                                    break;
                                }

                                int start6 = value.LastIndexOf('\\');
                                if (start6 > 0)
                                {
                                    // The helper's path always ends in tetra\Plugins, so the name
                                    // here is always "Plugins".
                                    avFileDefinition = value.Substring(start6 + 1);
                                }

                                // The Plugins folder's own timestamp is the date.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(value);
                                break;
                            }
                        case "V3IS80":
                            {
                                // FirstBuildNumber replaces the product version when present.
                                // Otherwise spaces are removed from it. The date is taken from the
                                // ASC folder under InstallPath, which must end in a backslash.
                                string buildNumber = _registryUtils.GetRegistryValueHKLMToString(@"Software\AhnLab\V3IS80", "FirstBuildNumber");
                                if (buildNumber.Length > 0)
                                {
                                    product.Version = avVersion = buildNumber;
                                }
                                else
                                {
                                    product.Version = avVersion = avVersion.Replace(" ", "");
                                }
                                // The V3EngineDate text is reported as the definition name, not as
                                // the date.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\AhnLab\V3IS80", "V3EngineDate");
                                avFileDefinitionDate = _avUtils.GetTimeStampFromDirectory(_registryUtils.GetRegistryValueHKLMToString(@"Software\AhnLab\V3IS80", "InstallPath") + "ASC");
                                break;
                            }
                        case "KINGAV":
                            {
                                GetKingsoftAVClientDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "AUTHAV":
                            {
                                // Same override pattern as PandaNano4: avVersion is overwritten,
                                // but product.Version changes only for a non-blank value.
                                avVersion = _registryUtils.GetRegistryValueHKLMToString(@"Software\iolo\System Shield", "Version");
                                if (!string.IsNullOrWhiteSpace(avVersion))
                                {
                                    product.Version = avVersion;
                                }
                                // Same ProgramFiles and WOW64 fallback as QHAV9, applied to
                                // antivir.def.
                                string avPath = Environment.GetEnvironmentVariable("ProgramFiles");
                                avPath += @"\Common Files\Authentium\AntiVirus5\antivir.def";
                                if (File.Exists(avPath))
                                {
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avPath);
                                    avFileDefinition = _avUtils.VirusDefinitionFromFileTimeStamp(avPath);
                                }
                                else if (_operatingSystemUtils.IsWow64())
                                {
                                    avPath = avPath.Replace(" (x86)", "");
                                    if (File.Exists(avPath))
                                    {
                                        avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avPath);
                                        avFileDefinition = _avUtils.VirusDefinitionFromFileTimeStamp(avPath);
                                    }
                                }
                                break;
                            }
                        case "IOBIT4":
                            {
                                // See GetIObitAVClientDefinition. It sets a fixed name even when
                                // no file exists.
                                GetIObitAVClientDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "VIRIT8":
                            {
                                GetVirITAVClientDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "THORAV":
                            {
                                GetThorVirusDefinitions(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "FAE4":
                            {
                                string fAEDataPath = _registryUtils.GetRegistryValueHKLMToString(@"Software\SBAMSvc", "AppDataFolder");
                                // DefVer.txt is found by cutting AppDataFolder just before
                                // "\FAVEData" and going to its sibling Definitions folder. Its
                                // file timestamp is preferred. The fallback date is the text after
                                // ", ", which skips the comma and one space.
                                int start6 = fAEDataPath.IndexOf("\\FAVEData");
                                if (-1 == start6)
                                {
                                    break;
                                }
                                // Example: C:\D\FAVEData\x gives C:\D, so DefVer.txt is looked for
                                // at C:\D\Definitions\DefVer.txt.
                                string defVerPath = fAEDataPath.Substring(0, start6);
                                defVerPath += "\\Definitions\\DefVer.txt";
                                if (!File.Exists(defVerPath))
                                {
                                    break;
                                }
                                string defVerContent = File.ReadAllText(defVerPath);
                                start6 = defVerContent.IndexOf(',');
                                if (-1 == start6)
                                {
                                    break;
                                }
                                avFileDefinition = defVerContent.Substring(0, start6);
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(defVerPath);
                                if (avFileDefinitionDate != string.Empty)
                                {
                                    break;
                                }
                                // Example: "123, 2021-03-05" gives the name 123 and, when no
                                // timestamp exists, the date 2021-03-05. A comma as the last
                                // character makes Substring throw.
                                avFileDefinitionDate = defVerContent.Substring(start6 + 2);
                                break;
                            }
                        case "ZA11":
                            {
                                string regKeyPath37 = @"Software\Zone Labs\ZoneAlarm";
                                // AVDatServer is preferred over AVDatVersion. The chosen value is
                                // also the "#<value>" marker searched for in ZALog.txt.
                                avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regKeyPath37, "AVDatServer");
                                // An empty AVDatServer falls back to AVDatVersion.
                                if (avFileDefinition == "")
                                {
                                    avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(regKeyPath37, "AVDatVersion");
                                }
                                // Date sources in order: the matching log line, the newest
                                // avupdate* log file, iamdb.ndb, and finally the newest file in
                                // the system ZoneLabs Bases folder.
                                avFileDefinitionDate = GetZoneAlarmLastAVUpdateFromLog(avFileDefinition);
                                // GetZoneAlarmLastAVUpdateFromLog searches for "#" plus this
                                // value. An empty definition gives just "#", which matches any log
                                // line containing that character.
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    avExtraFileInfo = Constants.GetAppdataPath() + @"\CheckPoint\ZoneAlarm\Logs";
                                    // GetZoneAlarmDefinitionFile returns "" for a missing or empty
                                    // folder, and that empty path is passed on to the timestamp
                                    // helper.
                                    path = GetZoneAlarmDefinitionFile(avExtraFileInfo);
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                }
                                if (avFileDefinitionDate == string.Empty)
                                {
                                    avExtraFileInfo = Constants.GetAppdataPath() + @"\CheckPoint\ZoneAlarm\Data\iamdb.ndb";
                                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo);
                                }
                                if (avFileDefinitionDate != string.Empty)
                                {
                                    break;
                                }
                                // GetCheckPointDefinitionDate throws when its folder is missing.
                                // The catch then leaves the date empty and keeps the name.
                                avFileDefinitionDate = GetCheckPointDefinitionDate();
                                break;
                            }
                        case "K7AV":
                            {
                                string path3 = @"Software\K7 Computing\CommonInfo\Antivirus";
                                string defVer = _registryUtils.GetRegistryValueHKLMToString(path3, "VDefVersion");
                                // VDefVersion must be a decimal integer, because Convert.ToInt32
                                // throws on text. An empty string also throws into the outer
                                // catch.
                                int defVersion = Convert.ToInt32(defVer);
                                // Zero or negative values leave the name empty. The date is still
                                // read.
                                if (defVersion > 0)
                                {
                                    // The 32-bit value is read as bytes AA.BB.CCCC in hex. For
                                    // example, 201392180 is 0C010034 and becomes "12.1.52": top
                                    // byte 0x0C, next byte 0x01, low 16 bits 0x0034.
                                    string hexVersion = $"{defVersion:X8}";
                                    // X8 always pads a positive int to 8 hex digits, so the fixed
                                    // offsets below always find the same fields.
                                    avFileDefinition = Convert.ToInt32(hexVersion.Substring(0, 2), 16) + "." +
                                                       Convert.ToInt32(hexVersion.Substring(hexVersion.Length - 6, 2), 16) + "." +
                                                       Convert.ToInt32(hexVersion.Substring(hexVersion.Length - 4), 16);
                                }
                                avFileDefinitionDate = _registryUtils.ConvertDWORDValueToDateUTC(path3, "VDefDate");
                                product.Version = avVersion = avVersion.Replace(" ", "");
                                break;
                            }
                        case "BGAV":
                            {
                                path = Constants.GetAppdataPath() + @"\BullGuard\Update\Download\snapshot.xml";
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                                // Only the first "Dep-AV-Defs" package is read. Its text after the
                                // word "package" becomes the definition name. If snapshot.xml is
                                // missing, XmlReader.Create throws after the date has already been
                                // set.
                                using (XmlReader xmlReader2 = XmlReader.Create(path))
                                {
                                    // The using block disposes the reader on every path, including
                                    // the early breaks.
                                    while (xmlReader2.Read())
                                    {
                                        if (xmlReader2.IsStartElement() && xmlReader2.Name.ToString() == "package" && xmlReader2.GetAttribute("name") == "Dep-AV-Defs")
                                        {
                                            // Read moves to the element's first child, and
                                            // ReadString then returns that text.
                                            xmlReader2.Read();
                                            string content2 = xmlReader2.ReadString();
                                            int start3 = content2.IndexOf("package");
                                            if (start3 == -1)
                                            {
                                                break;
                                            }
                                            // The name keeps the word "package" and everything
                                            // after it. For example "x package 123" gives "package
                                            // 123".
                                            avFileDefinition = content2.Substring(start3);
                                            break;
                                        }
                                    }
                                }
                                break;
                            }
                        case "TPAV":
                            {
                                if (_operatingSystemUtils.IsWow64())
                                {
                                    // On a 64-bit OS the x86 Program Files folder is used.
                                    avExtraFileInfo = Constants.GetProgramFilesPathx86();
                                }
                                else
                                {
                                    avExtraFileInfo = Constants.GetProgramFilesPath();
                                }
                                avFileDefinition = "incavi.avm";
                                // The date is the timestamp of a fixed incavi.avm in the engine
                                // folder. The name is reported even if the file is missing.
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avExtraFileInfo + @"\TrustPort\Antivirus\engines\avg\Vdb\" + avFileDefinition);
                                break;
                            }
                        case "EIS9":
                            {
                                // The Internet Security layout is tried first. Anti-Malware is
                                // tried only if no signature number was found.
                                GetEmsisoftClientDefinition(out avFileDefinition, out avFileDefinitionDate, @"\Emsisoft Internet Security\Signatures\BD\update.txt");
                                if (!(avFileDefinition == string.Empty))
                                {
                                    break;
                                }
                                // The second layout is tried only when the first gave no signature
                                // number, and its results replace both values.
                                GetEmsisoftClientDefinition(out avFileDefinition, out avFileDefinitionDate, @"\Emsisoft Anti-Malware\Signatures\BD\update.txt");
                                break;
                            }
                        case "UAV6":
                            {
                                // See GetUnthreatAVClientDefinition.
                                GetUnthreatAVClientDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        // Same lookup as TrendMicroIS15, except for the fallback folder noted
                        // below.
                        case "TrendMicroTitanium6":
                            {
                                string ApplicationPath = _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\AMSP", "InstallDir");
                                string regPathAMSP = ApplicationPath;
                                string AVEnginePath = _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\AMSP", "Version");
                                string avEngine = _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\UniClient\1700\Scan", "VirusScanEngineVersion");
                                if (ApplicationPath.Length <= 0)
                                {
                                    break;
                                }
                                // Example: InstallDir C:\T\, Version 1.0 and engine 2.0 give
                                // C:\T\module\10000\1.0\2.0.
                                ApplicationPath = ApplicationPath + @"module\10000\" + AVEnginePath + @"\" + avEngine;
                                avFileDefinition = GetTrendMicroDefinitionFile(ApplicationPath, false);
                                if (avFileDefinition == string.Empty)
                                {
                                    // Unlike TrendMicroIS15, this fallback scans the module\10000
                                    // folder itself, not the AMSP version subfolder.
                                    string[] dirs = Directory.GetDirectories(regPathAMSP + @"module\10000\");
                                    foreach (string dir in dirs)
                                    {
                                        string ApplicationPathTemp = dir + @"\" + avEngine;
                                        avFileDefinition = GetTrendMicroDefinitionFile(ApplicationPathTemp, false);
                                        if (avFileDefinition != string.Empty)
                                        {
                                            ApplicationPath = ApplicationPathTemp;
                                            break;
                                        }
                                    }
                                }
                                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(ApplicationPath + @"\" + avFileDefinition);
                                break;
                            }
                        case "MALWAREBYTES3":
                            {
                                // See GetMalwareAVClientDefinition. It returns a fixed name and
                                // the timestamp of that file.
                                GetMalwareAVClientDefinition(out avFileDefinition, out avFileDefinitionDate);
                                break;
                            }
                        case "S1":
                            {
                                _logger.Log(LogLevel.Trace, string.Format("Sentinel One does not have local definition signature."));
                                // No local signature data is read; the error code is set
                                // regardless.
                                needsError = true;
                                break;
                            }
                    }
                }

            }
            catch (Exception e)
            {
                // The full exception, with stack trace, is logged and not rethrown. Callers see
                // only the values gathered before the failure.
                _logger.Log(LogLevel.Error, string.Format("VirusDefDateAndFile: An exception has occured: {0}", e));
            }
            // These assignments run after the catch, so they always happen, even when a branch
            // threw partway through.
            product.DefFile = avFileDefinition;
            product.DefDate = avFileDefinitionDate;

            // Branches that set needsError report "AVP200" whatever DefFile and DefDate hold,
            // including when both are empty.
            if (needsError)
            {
                // The return skips the general both-values rule below.
                product.InnerErrorCode = "AVP200";
                return;
            }
            // Both values must be non-empty. A definition name without a date, or a date without a
            // name, leaves InnerErrorCode unchanged.
            if (product.DefFile != string.Empty && product.DefDate != string.Empty)
                product.InnerErrorCode = "AVP200";
        }

        /// <summary>
        /// Returns the value after "version=" on the line that follows a "[CONTINUOUS_ENGINE"
        /// section header. It assumes "version=" starts that line. When the header is the last
        /// line, lines[i + 1] throws; the caller's catch handles that.
        /// </summary>
        private string ParseEsetUpdateFile(string path)
        {
            // A missing file gives "" without raising an exception.
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                int lineCount = lines.Length;
                for (int i = 0; i < lineCount; ++i)
                {
                    // The header is matched anywhere in the line, ignoring case. The loop returns
                    // at the first header whose next line contains version=, and otherwise keeps
                    // scanning.
                    int index10 = lines[i].IndexOf("[CONTINUOUS_ENGINE", StringComparison.CurrentCultureIgnoreCase);
                    if (-1 != index10)
                    {
                        index10 = lines[i + 1].IndexOf("version=");
                        if (-1 != index10)
                        {
                            // The value is cut by the length of "version=" from the line start.
                            // For example "version=1234" gives "1234".
                            return lines[i + 1].Substring("version=".Length);
                        }
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the 12 characters after "CurDefs=", whose first 8 are a yyyyMMdd date. It
        /// returns "" on a missing file, a missing key, or a shorter value; such errors are logged,
        /// not thrown.
        /// </summary>
        private string ParseDefinitionfileSymantecAV(string path)
        {
            try
            {
                string line = null;

                // The using block closes the file both on the early return and when an exception
                // is thrown.
                using (System.IO.StreamReader file = new System.IO.StreamReader(path))
                {
                    while (null != (line = file.ReadLine()))
                    {
                        // The key is matched case-sensitively, and only the first line containing
                        // it is used.
                        int index = line.IndexOf("CurDefs=");
                        if (-1 != index)
                        {
                            index += "CurDefs=".Length;
                            return line.Substring(index, 12);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("ParseDefinitionfileSymantecAV: An exception has occured: {0}", e));
            }
            return "";
        }
        /// <summary>
        /// Returns the whole &lt;VVF&gt; element as XML text, or "" when there is none. DTDs are
        /// refused. A missing file throws to the caller.
        /// </summary>
        private string ParseDefinitionFileEngineSophos(string path)
        {
            XmlTextReader reader = new XmlTextReader(path);
            // With Prohibit, a document that contains a DOCTYPE throws instead of being processed.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            string xmlContent = "";
            while (reader.Read())
            {
                // Only detect start elements.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if(reader.Name == "VVF")
                    {
                        // ReadOuterXml returns the element with its attributes and children as
                        // text. This is why callers search it for attribute text such as VirusData
                        // Version=.
                        xmlContent = reader.ReadOuterXml();
                        break;
                    }
                }
            }
            reader.Close();
            return xmlContent;
        }
        /// <summary>
        /// Scans dbupdate.log from the last line backwards, so the most recent "Update for DB type
        /// 100" entry wins. The timestamp is Unix seconds up to the next comma, and the serial
        /// number is everything after "serial number=". A matching line without "timestamp=" stops
        /// the search.
        /// </summary>
        private void ParseUpdateLogFileFSecure(ref string avFileDefinition, ref string avFileDefinitionDate)
        {       
            int index = -1;
            string searchedString = "Update for DB type 100";
            // The folder comes from the same key as the CurrentVersionEx read in the caller.
            string path = _registryUtils.GetRegistryValueHKLMToString(@"Software\Data Fellows\F-Secure\Anti-Virus", "Path") + "\\dbupdate.log";
            if (File.Exists(path))
            {
                try
                {
                    // The log is read from a copy, which is always deleted afterwards. If a stale
                    // .temp file already exists, File.Copy throws, the error is logged, and the
                    // stale copy is deleted so the next run can proceed.
                    File.Copy(path, path + ".temp");
                    string[] lines = File.ReadAllLines(path+".temp");
                    for (int i = lines.Length-1; i > -1; --i)
                    {
                        index = lines[i].IndexOf(searchedString, StringComparison.CurrentCultureIgnoreCase);
                        if (-1 != index)
                        {
                            int indexStart = lines[i].IndexOf("timestamp=");
                            if (-1 == indexStart)
                            {
                                break;
                            }
                            string sItem = lines[i].Substring(indexStart + "timestamp=".Length);
                            // Example: "timestamp=1614902400,serial..." gives 1614902400. A
                            // timestamp with no comma after it makes Substring throw into the
                            // catch.
                            int timeStamp = int.Parse(sItem.Substring(0, sItem.IndexOf(',')));
                            // A zero timestamp skips this line and continues to older entries.
                            if (timeStamp != 0)
                            {
                                int defTime = timeStamp;
                                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
                                dt = dt.AddSeconds(Convert.ToDouble(defTime.ToString()));
                                IFormatProvider culture = new CultureInfo("en-US");
                                // Example: 1614902400 seconds after 1970-01-01 gives
                                // 2021-03-05T00:00:00.
                                avFileDefinitionDate = dt.ToString(DateTimeString, culture);

                                index = lines[i].IndexOf("serial number=", StringComparison.CurrentCultureIgnoreCase);
                                if (-1 == index)
                                {
                                    break;
                                }
                                // The serial number runs to the end of the line.
                                avFileDefinition = lines[i].Substring(index + "serial number=".Length);
                                break;
                            }                       
                        }
                    }                    
                }
                catch(Exception e)
                {
                    _logger.Log(LogLevel.Error, string.Format("ParseUpdateLogFileFSecure: An exception has occured: {0}", e));
                }
                // This delete runs after the catch, including when the copy itself failed.
                // File.Delete does not throw for a file that does not exist.
                File.Delete(path + ".temp");
            }
        }
        private string GetBitDefenderdefPath(string path)
        {
            string bitDefenderEnginePath = string.Empty;

            try
            {
                if (path.Length == 0)
                {
                    // The x64 Program Files folder is tried first, then the x86 one.
                    bitDefenderEnginePath = Constants.GetProgramFilesPath() + @"\Bitdefender\Endpoint Security\ThreatScanner";
                    if (!Directory.Exists(bitDefenderEnginePath))
                    {
                        bitDefenderEnginePath = Constants.GetProgramFilesPathx86() + @"\Bitdefender\Endpoint Security\ThreatScanner";
                    }
                }
                else
                {
                    int index = path.IndexOf("Antivirus_");
                    if (-1 != index)
                    {
                        // Example: C:\BD\Antivirus_1234\x gives C:\BD\, and its subfolders are
                        // then searched.
                        bitDefenderEnginePath = path.Substring(0, index);
                    }
                }
                // A non-empty argument without "Antivirus_" leaves this empty, and "" is returned
                // without any search.
                if (bitDefenderEnginePath.Length > 0)
                {
                    string[] folders = Directory.GetDirectories(bitDefenderEnginePath);
                    foreach (string folder in folders)
                    {
                        string pluginsPath = folder + @"\Plugins\update.txt";
                        if (File.Exists(pluginsPath))
                        {
                            return pluginsPath;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors such as a missing folder are logged, and "" is returned.
                _logger.Log(LogLevel.Error, string.Format("GetBitDefenderdefPath: An exception has occured: {0}", e));
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the rest of the first line containing ParsingString, matched case-sensitively,
        /// or "". The file must exist, otherwise this throws.
        /// </summary>
        private string ParseDefinitionFileForBitDefender(string path, string ParsingString)
        {
            string line = null;

            using (System.IO.StreamReader file = new System.IO.StreamReader(path))
            {
                while (null != (line = file.ReadLine()))
                {
                    int index = line.IndexOf(ParsingString);
                    if (-1 != index)
                    {
                        index += ParsingString.Length;
                        // Example: "Update time GMT: 1614902400" with that key gives "1614902400".
                        // The key may sit anywhere in the line.
                        return line.Substring(index);
                    }
                }
            }

            return string.Empty;
        }
        /// <summary>
        /// Same lookup as BitDefender, but there is no Program Files fallback: a path without
        /// "Antivirus_" yields "".
        /// </summary>
        private string GetChiliAVDefPath(string path)
        {
            int index = path.IndexOf("Antivirus_");
            if (-1 != index)
            {
                // GetDirectories throws on a missing folder, and that exception reaches the
                // caller's catch.
                string[] folders = Directory.GetDirectories(path.Substring(0, index));
                foreach (string folder in folders)
                {
                    string pluginsPath = folder + @"\Plugins\update.txt";
                    if (File.Exists(pluginsPath))
                    {
                        return pluginsPath;
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Same line search as ParseDefinitionFileForBitDefender: the first line containing the
        /// key, matched case-sensitively, returns the rest of that line. A missing file throws to
        /// the caller.
        /// </summary>
        private string ParseDefinitionFileForChiliAV(string path, string ParsingString)
        {
            string line = null;

            using (System.IO.StreamReader file = new System.IO.StreamReader(path))
            {
                while (null != (line = file.ReadLine()))
                {
                    int index = line.IndexOf(ParsingString);
                    if (-1 != index)
                    {
                        index += ParsingString.Length;
                        return line.Substring(index);
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the text after UpdateDate=", including the closing quote and everything that
        /// follows. Callers cut it at the first space.
        /// </summary>
        private string ParseDefinitionFileForUpdateDateKAV(string path)
        {
            string line = null;

            using (System.IO.StreamReader file = new System.IO.StreamReader(path))
            {
                while (null != (line = file.ReadLine()))
                {
                    // The search text includes the opening quote, so the spacing around = must be
                    // exact.
                    int index = line.IndexOf(@"UpdateDate=""");
                    if (-1 != index)
                    {
                        index = index + "UpdateDate=\"".Length;
                        // Opening the file throws when path names a missing file or a folder. The
                        // callers' catch handles that.
                        return line.Substring(index);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Builds the key AVP&lt;version&gt;, so "15.0.2" reads
        /// Software\KasperskyLab\AVP15.0.2\environment. The definition name is cleared unless
        /// DataRoot\Data\&lt;name&gt; exists. An empty name therefore signals that nothing usable
        /// was found, even if UpdateRoot was set.
        /// </summary>
        public void GetKasperskyDefInfo(string version, out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            // Replace puts the version in place of xxxx. For example "15.0" gives
            // Software\KasperskyLab\AVP15.0\environment.
            string regPath = @"Software\KasperskyLab\AVPxxxx\environment".Replace("xxxx", version);

            string avExtraFileInfo = _registryUtils.GetRegistryValueHKLMToString(regPath, "UpdateRoot");
            if (!string.IsNullOrWhiteSpace(avExtraFileInfo))
            {
                // Same last-slash cut as the fixed-key branches of VirusDefDateAndFile.
                int start = avExtraFileInfo.LastIndexOf('/') + 1;
                avFileDefinition = avExtraFileInfo.Substring(start);
            }

            string path = string.Empty;
            string dataRoot = _registryUtils.GetRegistryValueHKLMToString(regPath, "DataRoot");
            if (!string.IsNullOrWhiteSpace(dataRoot) && !string.IsNullOrWhiteSpace(avFileDefinition))
            {
                path = dataRoot + "\\Data\\" + avFileDefinition;
                // Only an existing file keeps the name, and its timestamp then becomes the date.
                if (_fileSystemUtils.FileExists(path))
                {
                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(path);
                }
                else
                {
                    avFileDefinition = string.Empty;
                }
            }
            else
            {
                // A missing DataRoot or UpdateRoot clears the name, so both outputs come back
                // empty.
                avFileDefinition = string.Empty;
            }
        }

        /// <summary>
        /// Returns the newest lpt$* or icrc$* file name in the folder. icrc$ wins only when
        /// strictly newer, so a tie goes to lpt$. Files not newer than the seed date are ignored.
        /// Failures such as a missing folder are logged and return "".
        /// </summary>
        private string GetTrendMicroDefinitionFile(string regPath, bool defaultpath)
        {
            // read the latest scan which is being used for scanning
            string avAppPath = string.Empty;
            try
            {
                // true reads the folder from the Application Path value of regPath. false treats
                // regPath itself as the folder.
                if (defaultpath)
                {
                    avAppPath = _registryUtils.GetRegistryValueHKLMToString(regPath, "Application Path");
                }
                else
                {
                    avAppPath = regPath;
                }
                string sPrintString = string.Empty;
                string sInDepthString = string.Empty;
                
                DateTime dt_newA = new DateTime(2000, 1, 1, 0, 0, 0);
                DateTime dt_oldA = new DateTime(2000, 1, 1, 0, 0, 0);
                // The pattern lpt$* matches names that start with lpt$. A missing folder throws
                // here and ends in the catch.
                foreach (string fileName in Directory.GetFiles(avAppPath, @"lpt$*"))
                {
                    // If a listed file no longer exists, dt_oldA keeps the previous file's time,
                    // so the comparison below cannot pick that file.
                    if (File.Exists(fileName))
                    {
                        dt_oldA = File.GetLastWriteTime(fileName);
                    }
                    if (DateTime.Compare(dt_newA, dt_oldA) < 0)
                    {
                        dt_newA = dt_oldA;
                        int index = fileName.LastIndexOf('\\');
                        // Only the file name is kept. Callers add the folder themselves.
                        sPrintString = fileName.Substring(index + 1);
                    }
                }
                
                string[] fileNames = Directory.GetFiles(avAppPath, @"icrc$*");

                DateTime dt_newB = new DateTime(2000, 1, 1, 0, 0, 0);
                DateTime dt_oldB = new DateTime(2000, 1, 1, 0, 0, 0);
                foreach (string fileName in fileNames)
                {
                    if (File.Exists(fileName))
                    {
                        dt_oldB = File.GetLastWriteTime(fileName);
                    }
                    if (DateTime.Compare(dt_newB, dt_oldB) < 0)
                    {
                        dt_newB = dt_oldB;
                        int index = fileName.LastIndexOf('\\');
                        sInDepthString = fileName.Substring(index + 1);
                    }
                }
                // Example: lpt$a written at 10:00 and icrc$b written at 11:00 give icrc$b. If
                // neither prefix has a file newer than the seed, "" is returned.
                if (dt_newB > dt_newA)
                {
                    return sInDepthString;
                }
                return sPrintString;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("GetTrendMicroDefinitionFile: An exception has occured: {0}", e));
            }
            return string.Empty;
        }
        /// <summary>
        /// InternalNonCrcPatternVer is split 2-3-rest, so "1812345" becomes "18.123.45".
        /// NonCrcPatternDate in yyyyMMdd becomes yyyy-MM-dd. A value shorter than 5 or 6 characters
        /// throws to the caller.
        /// </summary>
        private void GetApexOneDefinitionFileAndDate(out string pattern, out string date)
        {
            pattern = string.Empty;
            date = string.Empty;
            string defNumber = string.Empty;
            string defDate = string.Empty;
            // On a 64-bit OS the 32-bit registry view is reached by writing WOW6432Node into the
            // key path.
            if (_operatingSystemUtils.IsWow64())
            {
                defNumber =
                    _registryUtils.GetRegistryValueHKLMToString(@"Software\WOW6432Node\TrendMicro\PC-cillinNTCorp\CurrentVersion\Misc.",
                        "InternalNonCrcPatternVer");
                defDate =
                    _registryUtils.GetRegistryValueHKLMToString(@"Software\WOW6432Node\TrendMicro\PC-cillinNTCorp\CurrentVersion\Misc.",
                        "NonCrcPatternDate");
            }
            else
            {
                defNumber =
                    _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\PC-cillinNTCorp\CurrentVersion\Misc.",
                        "InternalNonCrcPatternVer");
                defDate =
                    _registryUtils.GetRegistryValueHKLMToString(@"Software\TrendMicro\PC-cillinNTCorp\CurrentVersion\Misc.",
                        "NonCrcPatternDate");
            }

            if (!string.IsNullOrEmpty(defNumber))
            {
                pattern = defNumber.Substring(0, 2) + "." + defNumber.Substring(2, 3) + "." + defNumber.Substring(5);
            }
            if (!string.IsNullOrEmpty(defDate))
            {
                // Example: 20210305 gives 2021-03-05. A longer value keeps everything after the
                // month in the day part.
                date = defDate.Substring(0, 4) + "-" + defDate.Substring(4, 2) + "-" + defDate.Substring(6);
            }
        }

        /// <summary>
        /// Returns the timestamp of the most recently written file in the Bases folder. A missing
        /// folder throws to the caller.
        /// </summary>
        private string GetCheckPointDefinitionDate()
        {
            string filePath = System.Environment.SystemDirectory + @"\ZoneLabs\avsys\Bases";
            string latestFile = string.Empty;
            DateTime dt_new = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime dt_old = new DateTime(2000, 1, 1, 0, 0, 0);
            // Every file in the folder is compared by last-write time. Only a strictly newer time
            // replaces the choice.
            foreach (string fileName in Directory.GetFiles(filePath, @"*.*"))
            {
                if (File.Exists(fileName))
                {
                    dt_old = File.GetLastWriteTime(fileName);
                }
                if (DateTime.Compare(dt_new, dt_old) < 0)
                {
                    dt_new = dt_old;
                    latestFile = fileName;
                }
            }
            // An empty folder leaves latestFile empty. File.Exists("") is false, so "" is
            // returned.
            if (File.Exists(latestFile))
            {
                return _avUtils.GetTimeStampFromFile(latestFile);
            }
            return string.Empty;
        }
        /// <summary>
        /// Finds the first log line containing "#&lt;definition&gt;". Its second and third space-
        /// or comma-separated words are parsed as a local date and time with the current culture,
        /// then converted to UTC. Results shorter than 8 characters are discarded.
        /// </summary>
        private string GetZoneAlarmLastAVUpdateFromLog(string avFileDefinition)
        {
            string path = Constants.GetAppdataPath() + @"\CheckPoint\ZoneAlarm\Logs\ZALog.txt";
            string lineEx = string.Empty;
            string avFileDefinitionDate = string.Empty;

            try
            {
                System.IO.StreamReader file = new System.IO.StreamReader(path);

                while ((lineEx = file.ReadLine()) != null)
                {
                    // This is a plain Contains test, so a marker that is a prefix of another also
                    // matches. For example "#12" matches a line with "#123".
                    if (lineEx.Contains("#" + avFileDefinition))
                    {
                        char[] delimiterChars = { ',', ' ' };

                        // Example: "x 3/5/2021 10:00:00 #123" gives words[1] 3/5/2021 and words[2]
                        // 10:00:00. How 3/5 is read depends on the current culture.
                        string[] words = lineEx.Split(delimiterChars);
                        if (words.Length <= 1)
                        {
                            break;
                        }

                        // Fewer than three words makes words[2] throw; the catch logs it and
                        // leaves the date empty.
                        DateTime dt_lastupdate = System.Convert.ToDateTime(words[1] + " " + words[2]);
                        DateTime dtu = dt_lastupdate.ToUniversalTime();
                        CultureInfo provider = new CultureInfo("en-US");
                        avFileDefinitionDate = dtu.ToString(DateTimeString, provider);
                        
                        break;
                    }
                }

                file.Close();
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, string.Format("GetZoneAlarmLastAVUpdateFromLog: An exception has occured: {0}", ex));
            }

            // A successful result is always 19 characters in DateTimeString, so only an empty
            // string is shorter than 8 here.
            if(avFileDefinitionDate.Length < 8)
            {
                avFileDefinitionDate = string.Empty;
            }
            return avFileDefinitionDate;
        }
        /// <summary>
        /// Returns the full path of the newest avupdate* file, or "" when the folder is missing or
        /// empty.
        /// </summary>
        private string GetZoneAlarmDefinitionFile(string path)
        {
            string latestFile = string.Empty;
            DateTime dt_new = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime dt_old = new DateTime(2000, 1, 1, 0, 0, 0);
            try
            {
                // Only a strictly newer time replaces the choice. Among files with equal times,
                // the first one listed is kept.
                foreach (string fileName in Directory.GetFiles(path, @"avupdate*.*"))
                {
                    if (File.Exists(fileName))
                    {
                        dt_old = File.GetLastWriteTime(fileName);
                    }
                    if (DateTime.Compare(dt_new, dt_old) < 0)
                    {
                        dt_new = dt_old;
                        latestFile = fileName;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("GetZoneAlarmDefinitionFile: An exception has occured: {0}", e));
            }
            return latestFile;
        }
        /// <summary>
        /// A missing WRData folder throws to the caller. An empty folder returns "", which the
        /// caller detects by the absence of a backslash.
        /// </summary>
        private string GetWebrootDefinitionFile()
        {
            string avFilePath = Constants.GetAppdataPath() + @"\WRData";

            string latestFile = "";
            DateTime dt_new = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime dt_old = new DateTime(2000, 1, 1, 0, 0, 0);
            // db*.db matches names that start with db and end in .db, for example db12.db.
            foreach (string fileName in Directory.GetFiles(avFilePath, @"db*.db"))
            {
                if (File.Exists(fileName))
                {
                    dt_old = File.GetLastWriteTime(fileName);
                }
                // Only a strictly newer time replaces the choice. The seed excludes files last
                // written before 2000.
                if (DateTime.Compare(dt_new, dt_old) < 0)
                {
                    dt_new = dt_old;
                    latestFile = fileName;
                }
            }
            return latestFile;
        }
        /// <summary>
        /// AvUpdateDate holds Unix seconds. Only the first line containing the key is used; a
        /// non-numeric value logs and leaves the date empty. A missing config.ini throws to the
        /// caller.
        /// </summary>
        private string GetBaiduAVdefinitionDate()
        {
            string[] lines = File.ReadAllLines(Constants.GetAppdataPath() + @"\baidu\Antivirus\config.ini");

            int lineCount = lines.Length;
            for (int i = 0; i < lineCount; ++i)
            {
                if (lines[i].Contains("AvUpdateDate="))
                {
                    int defInt = 0;
                    // The value is cut by prefix length from the line start, so the key must begin
                    // the line. For example "AvUpdateDate=1614902400" gives 1614902400.
                    try { defInt = Int32.Parse(lines[i].Substring("AvUpdateDate=".Length)); }
                    catch (Exception e)
                    {
                        _logger.Log(LogLevel.Error, string.Format("GetBaiduAVdefinitionDate: An exception has occured: {0}", e));
                    }
                    // Zero, whether parsed or left by a failed parse, moves on to later matching
                    // lines.
                    if (defInt != 0)
                    {
                        return _avUtils.UnixTimeToUTC(defInt);
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the raw AvUpdateDate text as the definition version, the same value the date is
        /// derived from.
        /// </summary>
        private string GetBaiduAVDefinitionVersion()
        {
            string[] lines = File.ReadAllLines(Constants.GetAppdataPath() + @"\baidu\Antivirus\config.ini");

            int lineCount = lines.Length;
            for (int i = 0; i < lineCount; ++i)
            {
                if (lines[i].Contains("AvUpdateDate="))
                {
                    string avBaiduDate;
                    try { avBaiduDate = lines[i].Substring("AvUpdateDate=".Length); }
                    catch (Exception e)
                    {
                        _logger.Log(LogLevel.Error, string.Format("GetBaiduAVDefinitionVersion: An exception has occured: {0}", e));
                        continue;
                    }

                    // The first matching line is returned even when its value is not numeric. The
                    // date helper, by contrast, skips lines that give zero.
                    return avBaiduDate;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the first line of DefVer.txt under InstallPath, or "" when that file does not
        /// exist.
        /// </summary>
        private string GetVIPREAVDefinition()
        {
            string path = _registryUtils.GetRegistryValueHKLMToString(@"Software\VIPRE Antivirus", "InstallPath");
            path += @"\Definitions\DefVer.txt";
            if (File.Exists(path))
            {
                // Only the first line is returned. An empty file makes [0] throw to the caller.
                return File.ReadAllLines(path)[0];
            }
            return string.Empty;
        }
        /// <summary>
        /// The plugins folder sits one level above the executable's folder, under
        /// deepscan\SDEng\Plugins. Any path error returns "".
        /// </summary>
        private string Get360TotalSecurityDefinitionFolder(string reportingExe)
        {
            if (string.IsNullOrWhiteSpace(reportingExe))
                return string.Empty;

            string folder = string.Empty;
            // A drive-root executable makes GetParent return null, and the resulting exception is
            // swallowed by the empty catch.
            try
            {
                // Example: C:\P\App\bin\x.exe gives C:\P\App. The folder checked is then
                // C:\P\App\deepscan\SDEng\Plugins.
                var rootPath = Directory.GetParent(Path.GetDirectoryName(reportingExe)).FullName;
                var defPath = Path.Combine(rootPath, @"deepscan\SDEng\Plugins");

                if (Directory.Exists(defPath))
                {
                    folder = defPath;
                }
            }
            catch (Exception)
            {                
            }

            return folder;
        }
        /// <summary>
        /// Returns the most recently written subfolder of the download folder, skipping names
        /// containing "News". An empty or missing registry value returns "".
        /// </summary>
        private string GetPandaDefinition()
        {
            string defBasePath = string.Empty;
            try
            {
                // An empty DownloadFolder makes GetDirectories throw, and the empty catch turns
                // that into "".
                string defPath = _registryUtils.GetRegistryValueHKLMToString(@"Software\Panda Security\Nano Av\Live", "DownloadFolder");

                DateTime dt_new = new DateTime(2000, 1, 1, 0, 0, 0);
                foreach (string path in Directory.GetDirectories(defPath, @"*.*"))
                {
                    // The News test runs on the full path, ignoring case. A parent folder whose
                    // path contains News therefore skips every subfolder.
                    if (path.IndexOf("News", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;

                    if (Directory.Exists(path))
                    {
                        DateTime dt_old = Directory.GetLastWriteTime(path);
                        // Only strictly newer folders replace the choice. Folders last written
                        // before 2000 are never picked.
                        if (DateTime.Compare(dt_new, dt_old) < 0)
                        {
                            dt_new = dt_old;
                            defBasePath = path;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return defBasePath;
        }
        /// <summary>
        /// Returns only the file name of the newest vir* file, not its full path. A missing folder
        /// throws to the caller.
        /// </summary>
        private string GetFortiClientDefinition()
        {
            string latestFile = string.Empty;
            string dirPath = string.Empty;

            dirPath = Constants.GetProgramFilesPath() + @"\Fortinet\FortiClient\vir_sig\";
            if (!Directory.Exists(dirPath))
            {
                dirPath = Constants.GetProgramFilesPathx86() + @"\Fortinet\FortiClient\vir_sig\";
            }

            DateTime dt_new = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime dt_old = new DateTime(2000, 1, 1, 0, 0, 0);
            // GetFiles throws for a missing folder, and that exception reaches the caller's catch.
            DirectoryInfo dir = new DirectoryInfo(dirPath);
            foreach (FileInfo file in dir.GetFiles("vir*"))
            {
                if (System.IO.File.Exists(file.FullName))
                {
                    dt_old = System.IO.File.GetLastWriteTime(file.FullName);
                }
                if (DateTime.Compare(dt_new, dt_old) < 0)
                {
                    dt_new = dt_old;
                    // file.Name is the bare file name, so the caller appends it to its own folder
                    // path.
                    latestFile = file.Name;
                }
            }
            return latestFile;
        }
        /// <summary>
        /// The definition name is fixed. The date comes from the x64 Program Files copy, or the x86
        /// one if that is missing.
        /// </summary>
        private void GetIObitAVClientDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = "coreext.def";
            avFileDefinitionDate = string.Empty;
            string avFileDefinitionPath = string.Empty;
            try
            {
                avFileDefinitionPath = Constants.GetProgramFilesPath() + @"\IObit\IObit Malware Fighter\db\coreext.def";
                // The x86 copy is not checked for existence. Its timestamp is read either way.
                if (!File.Exists(avFileDefinitionPath)) { avFileDefinitionPath = Constants.GetProgramFilesPathx86() + @"\IObit\IObit Malware Fighter\db\coreext.def"; }
                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avFileDefinitionPath);
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("GetIObitAVClientDefinition: An exception has occured: {0}", e));
            }
        }
        /// <summary>
        /// The signature version comes from the shared update key. The date comes from vet.dat
        /// under Program Files, with the native folder tried on WOW64.
        /// </summary>
        private void GetTotalDefenseAVClientDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            // The name is set even when no vet.dat is found.
            avFileDefinition = _registryUtils.GetRegistryValueHKLMToString(@"Software\ComputerAssociates\Shared\CCube\CCUpdate", "SigVer");
            string avPath = System.Environment.GetEnvironmentVariable("ProgramFiles");
            avPath += @"\Total Defense\Internet Security Suite\Anti-Virus\Core\vet.dat";
            // On WOW64, ProgramFiles points at the x86 folder, so " (x86)" is stripped to reach
            // the native one.
            if (!File.Exists(avPath))
            {
                if (_operatingSystemUtils.IsWow64())
                {
                    avPath = avPath.Replace(" (x86)", "");
                    if (File.Exists(avPath))
                    {
                        avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avPath);
                    }
                }
            }
            else
            {
                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avPath);
            }
        }
        /// <summary>
        /// Returns a fixed name and the timestamp of rdefs.mbdb under the app data folder. Nothing
        /// is checked for existence here.
        /// </summary>
        private void GetMalwareAVClientDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = "rdefs.mbdb";
            avFileDefinitionDate = string.Empty;
            string avFileDefinitionPath = Constants.GetAppdataPath() + "\\Malwarebytes\\MBAMService\\rdefs.mbdb";
            avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avFileDefinitionPath);
        }
        private void GetVirITAVClientDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;

            // VirIt-lt is preferred over VirIt-pr. DAT must end in a backslash for signatures.txt
            // to resolve.
            string filePath = _registryUtils.GetRegistryValueHKLMToString(@"Software\VirIt-lt", "DAT");
            // The first key is preferred. The second is read only when the first gives "".
            if (filePath == "") { filePath = _registryUtils.GetRegistryValueHKLMToString(@"Software\VirIt-pr", "DAT"); }
            filePath += @"signatures.txt";
            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);

                int lineCount = lines.Length;
                for (int i = 0; i < lineCount; ++i)
                {
                    // The first line containing "Signature:" is used. Contains is case-sensitive,
                    // while IndexOf then ignores case.
                    if (lines[i].Contains("Signature:"))
                    {
                        int index = lines[i].IndexOf("Signature:", StringComparison.CurrentCultureIgnoreCase);
                        if (-1 != index)
                        {
                           // Control characters and symbols are stripped from the signature text
                           // before use.
                           avFileDefinition = AvEsUtils.RemoveControlCharAndSymbols(lines[i].Substring(index + "Signature:".Length)).Trim();
                            break;
                        }
                    }
                }
                // The date is the timestamp of signatures.txt, set whenever the file exists,
                // whether or not a signature line was found.
                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(filePath);
            }
        }
        /// <summary>
        /// The date comes from the timestamp of itbrain_av_db.json. The name comes from the text of
        /// its definitionReleasedAt entry.
        /// </summary>
        private void GetITBrainAVDetails(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            string avFileDefinitionPath = System.Environment.GetEnvironmentVariable("ProgramFiles");
            avFileDefinitionPath += @"\ITBrain\AntiMalware\itbrain_av_db.json";
            if (!File.Exists(avFileDefinitionPath))
            {
                if (_operatingSystemUtils.IsWow64())
                {
                    avFileDefinitionPath = avFileDefinitionPath.Replace(" (x86)", "");
                    if (File.Exists(avFileDefinitionPath))
                    {
                        avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avFileDefinitionPath);
                    }
                }
            }
            else
            {
                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avFileDefinitionPath);
            }
            // This read runs even when neither path existed, and then throws to the caller. The
            // "definitionReleasedAt" value becomes the definition name, not the date.
            string[] lines = File.ReadAllLines(avFileDefinitionPath);

            int lineCount = lines.Length;
            for (int i = 0; i < lineCount; ++i)
            {
                // The JSON is searched as text, with exact spacing around the colon. It is not
                // parsed.
                if (lines[i].Contains("definitionReleasedAt\" : \""))
                {
                    int startIndex = lines[i].IndexOf("definitionReleasedAt\" : \"", StringComparison.CurrentCultureIgnoreCase);
                    if (-1 != startIndex)
                    {
                        // Symbol and control-character removal is applied to the rest of the line,
                        // which also contains the closing quote and any trailing comma.
                        avFileDefinition = AvEsUtils.RemoveControlCharAndSymbols(lines[i].Substring(startIndex + "definitionReleasedAt\" : \"".Length));
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Returns only the LastUpdateCompleteTime text as the date. The name is always empty.
        /// </summary>
        private void GetCylanceAVDetails(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = _registryUtils.GetRegistryValueHKLMToString(@"SOFTWARE\Cylance\Desktop", "LastUpdateCompleteTime");
        }
        /// <summary>
        /// update.txt lines give the signature number and Unix-second update time. A later matching
        /// line overwrites an earlier one, so the last occurrence wins.
        /// </summary>
        private void GetHauriAVDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            string filePath = _registryUtils.GetRegistryValueHKLMToString(@"Software\Hauri", "InstallDir");
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            // InstallDir is joined with a leading backslash.
            filePath += @"\Common\Base\Plugins\update.txt";
            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);

                int lineCount = lines.Length;
                for (int i = 0; i < lineCount; ++i)
                {
                    if (lines[i].Contains("Signature number: "))
                    {
                        int startIndex = lines[i].IndexOf("Signature number: ", StringComparison.CurrentCultureIgnoreCase);
                        if (-1 != startIndex)
                        {
                            avFileDefinition = lines[i].Substring(startIndex + "Signature number: ".Length);
                        }
                    }
                    if (lines[i].Contains("Update time GMT: "))
                    {
                        int startIndex = lines[i].IndexOf("Update time GMT: ", StringComparison.CurrentCultureIgnoreCase);
                        if (-1 != startIndex)
                        {
                            int defInt = 0;
                            // Non-numeric text is logged and leaves defInt at 0, so that line does
                            // not change the date.
                            try { defInt = Int32.Parse(lines[i].Substring(startIndex + "Update time GMT: ".Length)); }
                            catch (Exception e)
                            {
                                _logger.Log(LogLevel.Error, string.Format("GetHauriAVDefinition: An exception has occured: {0}", e));
                            }
                            if (defInt != 0)
                            {
                                avFileDefinitionDate = _avUtils.UnixTimeToUTC(defInt);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The date comes from lastupdatechecked in local.xml. The definition comes from
        /// clamav\lastupd, or is "cloud" when that file is absent.
        /// </summary>
        private void GetImmunetAVDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;

            string filePath = _registryUtils.GetRegistryValueHKLMToString(@"Software\Immunet Protect", "InstallDir");
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            // InstallDir may be quoted, so the quotes are stripped before building the path.
            filePath = filePath.Replace("\"", "");
            filePath += @"\local.xml";
            // local.xml is read with DTDs refused. A missing file throws to the caller's catch.
            XmlTextReader reader = new XmlTextReader(filePath);
            reader.DtdProcessing = DtdProcessing.Prohibit;
            string xmlcontent = string.Empty;
            while (reader.Read())
            {
                // Only detect start elements.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "lastupdatechecked")
                    {
                        // ReadString returns the element's text, which is then parsed as Unix
                        // seconds.
                        xmlcontent = reader.ReadString();
                        break;
                    }
                }
            }
            reader.Close();
            // Definitions are read only when lastupdatechecked is present. Without clamav\lastupd,
            // the definition is reported as "cloud".
            if (!string.IsNullOrEmpty(xmlcontent))
            {
                // Int32.Parse throws on non-integer text, and the name then stays empty.
                avFileDefinitionDate = _avUtils.UnixTimeToUTC(Int32.Parse(xmlcontent));


                filePath = _registryUtils.GetRegistryValueHKLMToString(@"Software\Immunet Protect", "InstallDir");
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }
                filePath = filePath.Replace("\"", "");
                filePath += @"\clamav\lastupd";
                if (File.Exists(filePath))
                {
                    var lines = File.ReadAllLines(filePath);
                    foreach (string item in lines)
                    {
                        if (item.Contains("Database version: "))
                        {
                            // The prefix is cut by length from the line start, and Trim removes
                            // surrounding whitespace. Only the first "Database version" line
                            // counts.
                            avFileDefinition = item.Substring("Database version: ".Length).Trim();
                            break;
                        }
                    }
                }
                else
                {
                    avFileDefinition = "cloud";
                }                
            }
        }
        /// <summary>
        /// The date comes from the timestamp of index.txt, and the name from its first Ver= line.
        /// </summary>
        private void GetKingsoftAVClientDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;

            string avPath = System.Environment.GetEnvironmentVariable("ProgramFiles");
            avPath += @"\kingsoft\kingsoft antivirus\update\kav\ksg\index.txt";
            // The native folder is tried only when the x86 path is missing and the process runs
            // under WOW64.
            if (!File.Exists(avPath) && _operatingSystemUtils.IsWow64())
            {
                avPath = avPath.Replace(" (x86)", "");
                
            }
            if (File.Exists(avPath))
            {
                // The date is set whether or not a Ver= line exists.
                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avPath);
                string[] lines = File.ReadAllLines(avPath);

                int lineCount = lines.Length;
                for (int i = 0; i < lineCount; ++i)
                {
                    if (lines[i].Contains("Ver="))
                    {
                        // The "Ver=" prefix is cut by length from the line start, so the key must
                        // begin the line.
                        avFileDefinition = lines[i].Substring("Ver=".Length).Trim();
                        break;
                    }
                }
            }
        }
        private void GetCerberAVClientDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            string defPath = Constants.GetAppdataPath() + @"\Cerber AntiVirus\database";

            DirectoryInfo directoryInfo = new DirectoryInfo(defPath);
            // A missing database folder leaves both values empty.
            if (directoryInfo.Exists)
            {
                // The first versions.dat.* file, in file-system order, supplies both the name and
                // the timestamp.
                FileInfo[] fileInfo = directoryInfo.GetFiles(@"versions.dat.*");
                if (fileInfo.Length != 0)
                {
                    avFileDefinitionDate = _avUtils.GetTimeStampFromFile(fileInfo[0].FullName);
                    avFileDefinition = fileInfo[0].Name;
                }
            }
        }
        /// <summary>
        /// Same "&lt;definition&gt;,&lt;date&gt;" split as the VIPREAV branch, but it reads the
        /// whole file instead of its first line.
        /// </summary>
        private void GetUnthreatAVClientDefinition(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            string defPath = Constants.GetAppdataPath() + @"\UnThreat\data\DefVer.txt";
            if (File.Exists(defPath))
            {
                // DefVer.txt holds "<definition>,<date>". The date is trimmed and kept as text.
                string[] words = File.ReadAllText(defPath).Split(',');
                if(words.Length >1)
                {
                    avFileDefinitionDate = words[1].Trim();
                    avFileDefinition = words[0];
                }
            }
        }
        /// <summary>
        /// The name and date are set only when aevdf.dat exists under InstallPath\AntivirusEngine.
        /// </summary>
        private void GetThorVirusDefinitions(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            string avFileDefinitionPath = _registryUtils.GetRegistryValueHKLMToString(@"Software\HeimdalSecurity", "InstallPath");
            if (string.IsNullOrEmpty(avFileDefinitionPath))
            {
                return;
            }
            avFileDefinitionPath += @"\AntivirusEngine\aevdf.dat";
            if (File.Exists(avFileDefinitionPath))
            {
                avFileDefinition = "aevdf.dat";
                avFileDefinitionDate = _avUtils.GetTimeStampFromFile(avFileDefinitionPath);
            }
        }
        private void GetCiscoVirusDefinitions(out string avFileDefinition, out string avFileDefinitionDate)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;
            try
            {
                string filePath = string.Empty;
                // A 64-bit OS reads local.xml from x86 Program Files. A missing node or a
                // non-integer time throws and is logged, leaving the values set so far.
                if (!_operatingSystemUtils.IsWow64())
                {
                    filePath = Constants.GetProgramFilesPath();
                }
                else
                {
                    filePath = Constants.GetProgramFilesPathx86();
                }
                filePath += @"\Cisco\AMP\local.xml";

                XmlDocument xCiscoXML = new XmlDocument();
                // A null resolver stops the document from fetching any external resources while
                // loading.
                xCiscoXML.XmlResolver = null;
                xCiscoXML.LoadXml(File.ReadAllText(filePath));
                // SelectSingleNode returns null for a missing node, and reading InnerText then
                // throws. The catch logs that.
                avFileDefinition = xCiscoXML.SelectSingleNode("//policy_scan/policy_serial_number").InnerText;
                
                string xCiscoTime = xCiscoXML.SelectSingleNode("//ioc/updater/lastupdatecheck/defs").InnerText;
                // Example: defs text 1614902400 becomes that instant through UnixTimeToUTC. A
                // value beyond Int32 throws.
                avFileDefinitionDate = _avUtils.UnixTimeToUTC(Int32.Parse(xCiscoTime));
            }
            catch(Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("GetCiscoVirusDefinitions: An exception has occured: {0}", e));
            }
        }

        /// <summary>
        /// The plugins folder sits one level above the executable's folder, under tetra\Plugins. It
        /// returns "" when absent or on any path error.
        /// </summary>
        private string GetCisco8PluginFolder(string reportingExe)
        {
            if (string.IsNullOrWhiteSpace(reportingExe))
                return string.Empty;

            string folder = string.Empty;
            try
            {
                // Example: C:\P\App\bin\x.exe gives the root C:\P\App and the folder
                // C:\P\App\tetra\Plugins.
                var rootPath = Directory.GetParent(Path.GetDirectoryName(reportingExe)).FullName;
                folder = Path.Combine(rootPath, @"tetra\Plugins");

                if (!Directory.Exists(folder))
                {
                    folder = string.Empty;
                }
            }
            catch (Exception)
            {
            }

            return folder;
        }

        /// <summary>
        /// product is a path suffix appended to Program Files: x86 on a 64-bit OS, native
        /// otherwise. The last matching signature and time lines win.
        /// </summary>
        private void GetEmsisoftClientDefinition(out string avFileDefinition, out string avFileDefinitionDate, string product)
        {
            avFileDefinition = string.Empty;
            avFileDefinitionDate = string.Empty;

            string defPath = string.Empty;
            if (!_operatingSystemUtils.IsWow64())
            {
                defPath = Constants.GetProgramFilesPath();
            }
            else
            {
                defPath = Constants.GetProgramFilesPathx86();
            }
            // A missing file returns both values empty, which makes the EIS9 branch try its second
            // layout.
            if (File.Exists(defPath + product))
            {
                string[] lines = File.ReadAllLines(defPath + product);
                int lineCount = lines.Length;
                for (int i = 0; i < lineCount; ++i)
                {
                    if (lines[i].Contains("Signature number: "))
                    {
                        int index = lines[i].IndexOf("Signature number: ", StringComparison.CurrentCultureIgnoreCase);
                        if (-1 != index)
                        {
                            avFileDefinition = lines[i].Substring(index + "Signature number: ".Length);
                        }
                    }
                    // get virus definition date
                    if (lines[i].Contains("Update time GMT: "))
                    {
                        int index10 = lines[i].IndexOf("Update time GMT: ", StringComparison.CurrentCultureIgnoreCase);
                        if (-1 != index10)
                        {
                            int defInt = 0;
                            // Non-numeric text is logged and leaves defInt at 0, so the date is
                            // not changed by that line.
                            try { defInt = Int32.Parse(lines[i].Substring(index10 + "Update time GMT: ".Length)); }
                            catch (Exception e)
                            {
                                _logger.Log(LogLevel.Error, string.Format("GetEmsisoftClientDefinition: An exception has occured: {0}", e));
                            }
                            if (defInt != 0)
                            {
                                avFileDefinitionDate = _avUtils.UnixTimeToUTC(defInt);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Matches "*&lt;version&gt;.cav" under COMODO scanners. The native path is tried only on
        /// WOW64, and only when the first directory is missing.
        /// </summary>
        private string GetComodoVirusDefinition(string avFileDefinition)
        {
            string path = System.Environment.GetEnvironmentVariable("ProgramFiles");
            path += @"\COMODO\COMODO Internet Security\scanners";
            // Example: version 12345 gives the pattern *12345.cav. An empty version gives *.cav,
            // which matches any .cav file.
            string fileExt = "*" + avFileDefinition + ".cav";

            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            if (directoryInfo.Exists)
            {
                FileInfo[] fileInfo = directoryInfo.GetFiles(fileExt);
                // The first match, in the order GetFiles returns files, supplies the timestamp.
                if (fileInfo.Length != 0)
                    return _avUtils.GetTimeStampFromFile(fileInfo[0].FullName);
            }
            else if (_operatingSystemUtils.IsWow64())
            {
                path = path.Replace(" (x86)", "");
                directoryInfo = new DirectoryInfo(path);
                if (directoryInfo.Exists)
                {
                    FileInfo[] fileInfo = directoryInfo.GetFiles(fileExt);
                    if (fileInfo.Length != 0)
                        return _avUtils.GetTimeStampFromFile(fileInfo[0].FullName);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the newest subfolder of the avengine\med content folder, trying the native path
        /// when the x86 one is absent, or "".
        /// </summary>
        private string GetMcAfeeEPSDefinitionPath()
        {
            string ret = string.Empty;
            string defPath = System.Environment.GetEnvironmentVariable("CommonProgramFiles");
            defPath += @"\McAfee\Engine\content\avengine\med";

            DateTime dt_new = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime dt_old = new DateTime(2000, 1, 1, 0, 0, 0);

            // Replace changes nothing when the expanded path has no " (x86)".
            if (!Directory.Exists(defPath))
            {
                defPath = defPath.Replace(" (x86)", "");
            }

            if (Directory.Exists(defPath))
            {
                foreach (string path in Directory.GetDirectories(defPath, "*.*"))
                {
                    if (Directory.Exists(path))
                    {
                        dt_old = Directory.GetLastWriteTime(path);
                    }
                    // Only a strictly newer time replaces the choice, so among equal times the
                    // first folder listed is kept.
                    if (DateTime.Compare(dt_new, dt_old) < 0)
                    {
                        dt_new = dt_old;
                        ret = path;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads mambo.xml beside the reporting executable. Each labelName is expected to be
        /// followed directly by a labelValue element. Reading stops at the date label, so a version
        /// label placed after it is not read. Errors leave both values empty.
        /// </summary>
        private void GetMcAfeeExploitPreventionVersionAndDate(string reportingExe, out string exploitVersion, out string exploitDate)
        {
            exploitVersion = string.Empty;
            exploitDate = string.Empty;

            if(string.IsNullOrWhiteSpace(reportingExe))
                return;
            
            // Every error, including malformed XML, is swallowed. A version already read before
            // the error is kept.
            try
            {
                // The manifest is looked for in the same folder as the reporting executable.
                var manifestFile = Path.Combine(Path.GetDirectoryName(reportingExe), "mambo.xml");
                if (!File.Exists(manifestFile))
                    return;

                using (XmlTextReader reader = new XmlTextReader(manifestFile))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    // Only detect start elements.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "labelName")
                            {
                                // ReadElementContentAsString leaves the reader on the node after
                                // </labelName>. When whitespace separates the elements, that node
                                // is the whitespace, and the Read below reaches labelValue.
                                var label = reader.ReadElementContentAsString();
                                if (label?.Equals("IDS_MAMBO_ABOUT_BOP_CONTENT_VERSION", StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "labelValue")
                                    {
                                        exploitVersion = reader.ReadElementContentAsString();
                                    }

                                    // continue keeps scanning for the date label after the
                                    // version.
                                    continue;
                                }

                                if (label?.Equals("IDS_MAMBO_ABOUT_BOP_CONTENT_DATE", StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    reader.Read();
                                    // Anything other than a labelValue element here ends the scan,
                                    // leaving the date empty.
                                    if (reader.NodeType != XmlNodeType.Element || reader.Name != "labelValue")
                                        break;

                                    exploitDate = reader.ReadElementContentAsString();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {                
            }

        }
    }
}
