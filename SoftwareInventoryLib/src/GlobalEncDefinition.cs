/*
 * Holds the fixed data and shared state this library uses to recognise disk-encryption software on
 * a Windows machine. It contains an XML catalog that maps vendor, product name and major version
 * to an action key, registry subkey paths paired with the value names read under them, an XML
 * table of cipher choices by index, and lists of driver and process names. It also declares status
 * enums and writable static fields for drive identity, volume-encryption state and ATA security
 * flags. These fields are program-wide state: a write by any caller is seen by every other reader,
 * and each one starts as an empty string, false, zero or the text "Unknown" until some code sets
 * it.
 */
using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// The class has no methods or instance members, so an instance adds nothing. Every member is
    /// read through the type name, and the nested enums are named as
    /// GlobalEncDefinition.BitlockerStatus and so on.
    /// </summary>
    public class GlobalEncDefinition
    {
        /// <summary>
        /// XML catalog with an EncryptionVendors root. Each EncryptionVendor carries a name
        /// attribute and a products element holding product entries with name, version and action
        /// attributes. Most version values are a major number plus a dot, such as '9.' or '10.'.
        /// Several entries share one action, so one action covers a range of releases. The same
        /// product name can sit under two vendors with different versions and actions, so the
        /// version is needed to pick the right entry. Because this is a const, its text is copied
        /// into any assembly that uses it, and those assemblies must be recompiled when it changes.
        /// </summary>
        public const string xmlEncryption = @"<EncryptionVendors>
                                            <EncryptionVendor name='PGP Corporation'>
                                                <products>
                                                    <product name='PGP Desktop' version='9.' action='PGP9.10'/>
                                                    <product name='PGP Desktop' version='10.' action='PGP10.1'/>
                                                    <product name='PGP' version='9.' action='PGP9.10'/>
                                                    <product name='Symantec Encryption' version='10.' action='PGP10.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='TrueCrypt Foundation'>
                                                <products>
                                                    <product name='TrueCrypt' version='6.' action='TrueCrypt6.1'/>
                                                    <product name='TrueCrypt' version='7.' action='TrueCrypt6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='McAfee Inc.'>
                                                <products>
                                                    <product name='McAfee Endpoint Encryption' version='5.' action='McAfee5.2.6'/>
                                                    <product name='McAfee Endpoint Encryption' version='6.' action='McAfee6.1'/>
                                                    <product name='McAfee Endpoint Encryption' version='7.' action='McAfee6.1'/>
                                                    <product name='McAfee Drive' version='7.' action='McAfee6.1'/>
                                                    <product name='McAfee' version='7.' action='McAfee6.1'/>
                                                    <product name='HP Drive Encryption' version='6.' action='McAfee6.1'/>
                                                    <product name='HP Drive Encryption' version='7.' action='McAfee6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Trellix Inc.'>
                                                <products>
                                                    <product name='Trellix Drive Encryption' version='8.' action='Trellix8'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Check Point Software Technologies Inc.'>
                                                <products>
                                                    <product name='Pointsec for PC' version='6.' action='PointSec6.3'/>
                                                    <product name='Check Point Full Disk Encryption' version='7.' action='PointSec6.3'/>
                                                    <product name='Check Point Full Disk Encryption' version='8' action='CheckPoint8'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Utimaco Safeware AG'>
                                                <products>
                                                    <product name='SafeGuard(R) Device Encryption' version='5.' action='SafeGuard5.5'/>
                                                    <product name='SafeGuard(R) Device Encryption' version='6.' action='SafeGuard5.5'/>
                                                    <product name='SafeGuard(R) Device Encryption' version='7.' action='SafeGuard5.5'/>
                                                    <product name='Sophos SafeGuard' version='7.' action='SafeGuard5.5'/>
                                                    <product name='Sophos SafeGuard' version='8.' action='SafeGuard5.5'/>
                                                    <product name='SafeGuard Easy' version='4.' action='SafeGuardEasy4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SecureDoc(c) WinMagic Inc.'>
                                                <products>
                                                    <product name='SecureDoc Disk Encryption' version='5.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='6.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='7.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='8.' action='SecureDoc5.1'/>
                                                    <product name='SecureDoc Disk Encryption' version='9.' action='SecureDoc5.1'/>
                                                    <product name='HP Drive Encryption' version='8.' action='SecureDoc5.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Microsoft Corporation'>
                                                <products>
                                                    <product name='BitLocker Drive Encryption' version='6.' action='Bitlocker6.1'/>
                                                    <product name='BitLocker Drive Encryption' version='10.' action='Bitlocker6.1'/>
                                                    <product name='Device Encryption'          version='10.' action='Bitlocker6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='GuardianEdge Technologies'>
                                                <products>
                                                    <product name='GuardianEdge Hard Disk' version='8.' action='GuardianEdge8.6'/>
                                                    <product name='GuardianEdge Hard Disk' version='9.' action='GuardianEdge8.6'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='BeCrypt Limited'>
                                                <products>
                                                    <product name='BeCrypt DISK Protect' version='5.' action='DISKProtect5.0'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='CREDANT Technologies'>
                                                <products>
                                                    <product name='DataArmor' version='3.' action='DataArmor3.0'/>
                                                    <product name='Credant Full Volume Encryption' version='8.' action='CredantFVE7.0'/>                                                    
                                                    <product name='Credant Full Volume Encryption' version='7.' action='CredantFVE7.0'/>
                                                    <product name='Credant Full Volume Encryption' version='6.' action='CredantFVE7.0'/>
                                                    <product name='Credant Mobile Guardian' version='6.' action='CMG6'/>
                                                    <product name='Credant Mobile Guardian' version='5.' action='CMG6'/>
                                                    <product name='Credant Mobile Guardian' version='7.' action='CMG6'/>
                                                    <product name='Credant Mobile Guardian' version='8.' action='CMG6'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Symantec Corporation'>
                                                <products>
                                                    <product name='Symantec Endpoint Encryption' version='8.' action='SymantecEE8'/>
                                                    <product name='Symantec Endpoint Encryption' version='11.' action='SymantecEE8'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Ixbeza Software Corporation'>
                                                <products>
                                                    <product name='Ixbeza Secure Drive' version='7.' action='IxbezaSD7'/>
                                                    <product name='Ixbeza Secure Drive' version='8.' action='IxbezaSD7'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Wave Systems Corporation'>
                                                <products>
                                                    <product name='Trusted Drive Manager' version='4.' action='WaveTDM4'/>
                                                    <product name='Trusted Drive Manager' version='5.' action='WaveTDM4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Trend Micro'>
                                                <products>
                                                    <product name='Trend Micro Full Disk Encryption' version='3.' action='TMFDE3'/>
                                                    <product name='Trend Micro Full Disk Encryption' version='5.' action='TMFDE3'/>
                                                    <product name='Trend Micro Full Disk Encryption Management For Bitlocker' version='6.' action='NoEspData'/>                                                    
                                                    <product name='Trend Micro Full Disk Encryption' version='6.' action='TMFDE3'/>
                                                    <product name='Full Disk Encryption Management for Microsoft BitLocker' version='6.' action='NoEspData'/> 
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SafeBoot International'>
                                                <products>
                                                    <product name='SafeBoot Device Encryption' version='4.' action='SB4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SECUDE AG'>
                                                <products>
                                                    <product name='FinallySecure' version='9.' action='FS9'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='SecurStar GmbH'>
                                                <products>
                                                    <product name='DriveCrypt Plus Pack' version='1.' action='DCPP1'/>
                                                    <product name='DriveCrypt Plus Pack' version='3.' action='DCPP1'/>
                                                    <product name='DriveCrypt Plus Pack' version='4.' action='DCPP1'/>
                                                    <product name='DriveCrypt Plus Pack' version='5.' action='DCPP1'/>
                                                    <product name='DriveCrypt' version='5.' action='DC5'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='DESLock Ltd'>
                                                <products>
                                                    <product name='DESlock+' version='4.' action='DESL4'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Kaspersky Lab'>
                                                <products>
                                                    <product name='Kaspersky' version='10.' action='KL10'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='CenterTools Software GmbH'>
                                                <products>
                                                    <product name='CenterTools DriveLock' version='7.' action='CTDL7'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='IDRIX'>
                                                <products>
                                                    <product name='VeraCrypt' version='1.' action='TrueCrypt6.1'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Hitachi Solutions'>
                                                <products>
                                                    <product name='HIBUN Data Encryption' version='11.' action='HIBUN11'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='DiskCryptor'>
                                                <products>
                                                    <product name='DiskCryptor' version='0.' action='DCRYPT'/>
                                                    <product name='DiskCryptor' version='1.' action='DCRYPT'/>
                                                </products>
                                            </EncryptionVendor>
                                            <EncryptionVendor name='Dell'>
                                                <products>
                                                    <product name='Dell Encryption' version='8.' action='DELLENC'/>
                                                    <product name='Dell Encryption' version='10.' action='DELLENC'/>
                                                    <product name='Dell Encryption' version='11.' action='DELLENC'/>
                                                </products>
                                            </EncryptionVendor>
                                       </EncryptionVendors>";

        /// <summary>
        /// Registry constants come in pairs from here on. A "RegistryPathTo..." string is a subkey
        /// path with no hive prefix, so the caller chooses the hive and view when it opens the key.
        /// The short constant after it names the value read inside that key.
        /// </summary>
        public const string stringRegistryPathToInstallIxbezaSD = @"Software\Softex\OmniPass";
        public const string stringInstallIxbezaSD = "InstallDir";

        /// <summary>
        /// The install directory and the version of this product live under different subkeys, so
        /// two separate path constants are needed: this one and stringRegistryPathToVersionPGP.
        /// </summary>
        public const string stringRegistryPathToInstallPGP = @"Software\PGP Corporation\PGP";
        public const string stringInstallPGP = "INSTALLPATH";

        public const string stringRegistryPathToVersionPGP = @"Software\PGP Corporation\Common";
        public const string stringVersionPGP = "PRODUCTVERSION";
        /// <summary>
        /// Standard Windows uninstall-entry key, a subkey of CurrentVersion\Uninstall named after
        /// the product.
        /// </summary>
        public const string stringRegistryPathToVersionTrueCrypt = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TrueCrypt";
        /// <summary>
        /// A second uninstall entry of the same form. It uses the same value name as the previous
        /// key, so stringVersionTrueCrypt serves both paths.
        /// </summary>
        public const string stringRegistryPathToVersionVeraCrypt = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VeraCrypt";
        /// <summary>
        /// "DisplayVersion" is the standard version value of an uninstall entry, and it is shared
        /// by the two paths above.
        /// </summary>
        public const string stringVersionTrueCrypt = "DisplayVersion";
        public const string stringRegistryPathToMcAfee = @"Software\McAfee Kbes\KbeProviders\SbKbeDe5";
        public const string stringMcAfeeDllPath = "DllPath";
        /// <summary>
        /// The base key, its Status subkey, and a sibling MfeEpeOpal\Status key form one family.
        /// The install, product-code and version values are under the base key, and the crypt-state
        /// values are under the two Status keys.
        /// </summary>
        public const string stringRegistryPathToMcAfee6 = @"SOFTWARE\McAfee EndPoint Encryption\MfeEpePC";
        public const string stringRegistryPathToMcAfee6Crypt = @"SOFTWARE\McAfee EndPoint Encryption\MfeEpePC\Status";
        public const string stringRegistryPathToMcAfee6CryptOpal = @"SOFTWARE\McAfee EndPoint Encryption\MfeEpeOpal\Status";
        /// <summary>
        /// Repeats the three-key layout of the previous family under a different top-level subkey.
        /// The value name constants that follow are declared once and are not repeated for each
        /// family.
        /// </summary>
        public const string stringRegistryPathToTrellix8 = @"SOFTWARE\Trellix Drive Encryption\MfeEpePC";
        public const string stringRegistryPathToTrellix8Crypt = @"SOFTWARE\Trellix Drive Encryption\MfeEpePC\Status";
        public const string stringRegistryPathToTrellix8CryptOpal = @"SOFTWARE\Trellix Drive Encryption\MfeEpeOpal\Status";
        /// <summary>
        /// Value names shared by both key families above. Which value is read under which key
        /// depends on the caller.
        /// </summary>
        public const string stringMcAfeeActivated = "Activated";
        public const string stringMcAfeeCryptState = "CryptState";
        public const string stringMcAfeeInstallPath = "InstallDir";
        public const string stringMcAfeeProductCode = "ProductCode";
        public const string stringMcAfeeInstallVersion = "Version";
        /// <summary>
        /// An alternative version value name. It differs from stringMcAfeeInstallVersion
        /// ("Version"), so a reader that needs the version has to know which of the two applies.
        /// </summary>
        public const string stringHPMcAfeeInstallVersion = "InstalledVersion";

        public const string stringRegistryPathToPointSec = @"SOFTWARE\Pointsec Mobile Tech\Pointsec for PC";
        public const string stringRegistryPathToCheckPoint = @"SOFTWARE\CheckPoint\EndPoint Security\Full Disk Encryption";
        /// <summary>
        /// Goes two levels below stringRegistryPathToCheckPoint, into Status\Current Boot. It is a
        /// separate key from its parent, so the parent's values are not visible when this key is
        /// opened.
        /// </summary>
        public const string stringRegistryPathToCheckPoint8 = @"SOFTWARE\CheckPoint\EndPoint Security\Full Disk Encryption\Status\Current Boot";
        /// <summary>
        /// Despite the "RegistryPathTo" prefix, this holds a value name ("Version") and not a
        /// subkey path.
        /// </summary>
        public const string stringRegistryPathToCheckVersion = "Version";
        public const string stringPointSecPath = "Location";

        /// <summary>
        /// XML table of cipher choices keyed by the Index attribute. Each entry gives an algorithm
        /// name and a KeySize. The sizes add across a cascade: one cipher is 256, two chained
        /// ciphers are 512, three are 768. For example, Index '5' is AES-Twofish-Serpent at 768.
        /// Index '0' has KeySize 'N/A', so that attribute cannot always be parsed as a number.
        /// Element names contain a dot, which XML allows. This field is static and not const, so
        /// any code can reassign it at runtime.
        /// </summary>
        public static string XmlTrueCryptAlgorihms = @"<TrueCrypt>;  
                                                            <TrueCruptAlgorithms>
                                                                <Algorithm6.1 Index='0' Algorithm='None' KeySize='N/A'/>
                                                                <Algorithm6.1 Index='1' Algorithm='AES' KeySize='256'/>
                                                                <Algorithm6.1 Index='2' Algorithm='Serpent' KeySize='256'/>
                                                                <Algorithm6.1 Index='3' Algorithm='Twofish' KeySize='256'/>
                                                                <Algorithm6.1 Index='4' Algorithm='AES-Twofish' KeySize='512'/>
                                                                <Algorithm6.1 Index='5' Algorithm='AES-Twofish-Serpent' KeySize='768'/>
                                                                <Algorithm6.1 Index='6' Algorithm='Serpent-AES' KeySize='512'/>
                                                                <Algorithm6.1 Index='7' Algorithm='Serpent-Twofish-AES' KeySize='768'/>
                                                                <Algorithm6.1 Index='8' Algorithm='Twofish-Serpent' KeySize='512'/>
                                                            </TrueCruptAlgorithms>
                                                           </TrueCrypt>";
        //---------
        public const string stringRegistryPathSafeGuard = @"SOFTWARE\Utimaco\SafeGuard Enterprise";
        /// <summary>
        /// Install-directory value under the SafeGuard Enterprise key. The Easy variant below uses
        /// its own key and value names.
        /// </summary>
        public const string stringSafeGuardPath = "SGNInstallDir";
        public const string stringRegistryPathSafeGuardEasy = @"SOFTWARE\Utimaco\SGEasy";
        public const string stringSafeGuardEasyPath = "SGEInstallDir";
        public const string stringSafeGuardEasyVersion = "Version";
        /// <summary>
        /// CRAREA is a subkey under the Easy key. The value on the next line has a space in its
        /// name, which registry value names allow, so it must be passed exactly as written.
        /// </summary>
        public const string stringRegistryPathSafeGuardEasyDrives = @"SOFTWARE\Utimaco\SGEasy\CRAREA";
        public const string stringRegistrySafeGuardEasyInstallDrive = "Install Drive";
        //---------
        public const string stringRegistryPathToWinMagic = @"SOFTWARE\WinMagic";
        /// <summary>
        /// Two sibling subkeys sit under the stringRegistryPathToWinMagic root, and the directory
        /// and version value names below are declared once for both.
        /// </summary>
        public const string stringRegistryPathToSecureDoc = @"SOFTWARE\WinMagic\SecureDoc";
        public const string stringRegistryPathToHPSecureDoc = @"SOFTWARE\WinMagic\HPSecureDoc";
        public const string stringWinMagicPath = "SecureDocDirectory";
        public const string stringWinMagicVersion = "ProductVersion";
        /// <summary>
        /// This key and the one for stringRegistryPathToSymantecEE share the "Encryption Anywhere"
        /// parent but end in different leaf keys, each with its own ProductVersion and InstallDir
        /// values.
        /// </summary>
        public const string stringRegistryPathToGuardianEdge = @"SOFTWARE\Encryption Anywhere\Hard Disk";
        public const string stringWinGuardianEdgeVersion = "ProductVersion";
        public const string stringWinGuardianEdgeInstall = "InstallDir";
        public const string stringRegistryPathToSymantecEE = @"SOFTWARE\Encryption Anywhere\Framework";
        public const string stringSymantecEEVersion = "ProductVersion";
        public const string stringSymantecEEInstall = "InstallDir";
        /// <summary>
        /// Reaches a per-disk key whose last segment is fixed as Disk0, so it names that one disk's
        /// entry only.
        /// </summary>
        public const string stringRegistryPathToSymantecEEEStatus = @"SOFTWARE\Encryption Anywhere\Hard Disk\EAFS\Disk0";
        public const string stringRegistryPathBeCrypt = @"SOFTWARE\BeCrypt\DISK Protect";
        public const string stringBecryptVersion = "Version";
        /// <summary>
        /// stringRegistryPathToCredantHome is the parent of this key. The status values are read
        /// here, and the Home value is read from the parent.
        /// </summary>
        public const string stringRegistryPathToCredant = @"SOFTWARE\Mobile Armor\DataArmor";
        public const string stringCredantStatus = "Status";
        public const string stringCredantEncStatus = "EncryptionStatus";
        public const string stringRegistryPathToCredantHome = @"SOFTWARE\Mobile Armor";
        public const string stringCredantHome = "Home";
        //---------
        public const string stringCMG = @"Software\Credant\Credant2Go";
        public const string stringCMGPath = "Path";
        /// <summary>
        /// A Windows uninstall entry. InstallLocation is the standard value for the install folder
        /// in such an entry.
        /// </summary>
        public const string stringCMGInstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CMGShield";
        public const string stringCMGInstallPath = "InstallLocation";


        /// <summary>
        /// Unlike the const strings around it, this is a writable static field. Whatever one caller
        /// assigns is what every later reader gets.
        /// </summary>
        public static string stringEncVendorDellOrCredant = @"";


        //---------
        public const string stringCredant = "CREDANT";
        //---------
        public const string stringDDP = @"Dell\Dell Data Protection\Encryption";
        /// <summary>
        /// stringDDP8 begins with a Software segment, while stringDDP starts at the vendor segment,
        /// so the two are not interchangeable when opening a key.
        /// </summary>
        public const string stringDDP8 = @"Software\Dell\Dell Data Protection";
        public const string stringDDP8Install = "InstallDir";
        public const string stringDDP8SecurityPlugin = "SecurityPluginsPresent";
        public const string stringDDPVersion = "ProductVersion";
        public const string stringDDPEEVersion = "EEVersion";

        //------------
        public const string stringTMFDEInstall = @"Software\Trend Micro";
        public const string stringTMFDEInstallPath = "Home";
        /// <summary>
        /// A relative file path ending in an executable name, not a registry path. It has to be
        /// joined to a base folder to form a full path.
        /// </summary>
        public const string stringTMFDEInstallFolderPath = @"Trend Micro\Full Disk Encryption\TMFDE.exe";
        //------------
        public const string stringTMBitlockerHostedAgent = @"SOFTWARE\Wow6432Node\TrendMicro\PC-cillinNTCorp\CurrentVersion\HostedAgent";
        /// <summary>
        /// This path and the HostedAgent path embed the Wow6432Node segment, which is where 64-bit
        /// Windows keeps 32-bit application keys. The 32-bit area is therefore addressed directly
        /// through the path rather than by choosing a registry view.
        /// </summary>
        public const string stringTMBitlockerCurrentVersion = @"SOFTWARE\Wow6432Node\TrendMicro\PC-cillinNTCorp\CurrentVersion";
        /// <summary>
        /// Value names read under the CurrentVersion and HostedAgent keys above.
        /// </summary>
        public const string stringTMBitLockerMinSupportedWindowsVersion = "BitLockerMinSupportedWindowsVersion";
        public const string stringTMBAppName = "ApplicationName";
        //------------
        public const string stringIntervalEncryptionStatus = "Interval_EncryptionStatus";
        /// <summary>
        /// "StatusLogFilePath" and "Install Path" are read from this key. The second value name
        /// contains a space.
        /// </summary>
        public const string stringRegistryPathFinallySecure = @"SOFTWARE\Mobsec_NB\Notebook\General";
        public const string stringRegistryFinallySecureLog = "StatusLogFilePath";
        public const string stringRegistryFinallySecureInstall = "Install Path";
        public const string stringDESlockClientPath = @"Software\DESlock\Client";
        /// <summary>
        /// The release version and the bug-fix level are kept as two separate values under the
        /// client key, so a full version needs both reads.
        /// </summary>
        public const string stringDESlockInstallVersion = "InstallVersion";
        public const string stringDESlockInstallBugFix = "InstallBugFix";

        //------------
        public const string stringRegistryPathToKES_10_0 = @"Software\KasperskyLab\protected\KES10\environment";
        /// <summary>
        /// An alternate environment key for a later release. The three value names below are
        /// declared once and serve both this key and stringRegistryPathToKES_10_0.
        /// </summary>
        public const string stringRegistryPathToKES_10_0_SP1 = @"Software\KasperskyLab\protected\KES10SP1\environment";
        public const string stringKES_10_0Name = "ProductName";
        public const string stringKES_10_0Version = "ProductVersion";
        public const string stringKES_10_0DataPath = "DataRoot";
        //------------
        public const string stringHIBUNPath = @"Software\HITACHI SOFT\HIBUN-AE";
        /// <summary>
        /// This value name contains a space, so it must be passed exactly as written.
        /// </summary>
        public const string stringHIBUNVersion = "Current Version";
        //------------
        public const string stringDellFDEPath = @"System\CurrentControlSet\Services\DellMgmtAgent\Parameters";
        /// <summary>
        /// stringDellFDEPath follows the standard Windows layout for a service's Parameters key
        /// under CurrentControlSet\Services, and this value is read there.
        /// </summary>
        public const string stringDellFDEInventory = "DumpXMLInventory";
        //------------

        public enum EncryptionStatus { Encrypt_0, Encrypt, Decrypt, TakeNoAction, FinishedEncrypting, FinishedDecrypting }

        //------------
        public static string sHDDSerialNumber = "";
        /// <summary>
        /// Drive identity strings, together with sHDDSerialNumber. They are writable statics that
        /// start empty, so an empty value means nothing has stored one yet.
        /// </summary>
        public static string sHDDFirmwareRev = "";
        public static string sHDDModel = "";

        //------------
        public static Boolean isBitlockerRunningAndSysteDriveEncrypted = false;
        /// <summary>
        /// Shared volume-encryption state. bitlockerDetails is a string built from
        /// BitlockerStatus.Unknown.ToString(), which gives "Unknown". Because it holds text rather
        /// than the enum, writers may store any string in it.
        /// </summary>
        public static Boolean isBitlockerSupported = false;
        public static string bitlockerDetails = BitlockerStatus.Unknown.ToString();
        /// <summary>
        /// A flag and an integer code shared program-wide. They stay false and 0 until some code
        /// assigns them, and nothing here resets them.
        /// </summary>
        public static bool isExceptionOpenVolumeFail = false;
        public static int iErrorCode = 0;

        //------------
        public static Boolean isATASecuritySupported = false;
        /// <summary>
        /// ATA drive-security flags, all false by default. A false value cannot tell "not
        /// supported" apart from "never checked".
        /// </summary>
        public static Boolean isATASecurityPasswordProtected = false;
        public static Boolean isATAEnhancedSecurityEraseSupported = false;
        public static Boolean isATADeviceLocked = false;
        public static Boolean isATADeviceFrozen = false;
        public static Boolean isATASecurityLevel = false;
        /// <summary>
        /// A writable flag that starts false, shared like the other static fields.
        /// </summary>
        public static Boolean fVeraCrypt = false;

        //------------
        public enum BitlockerStatus
        {
            /// <summary>
            /// Values are fixed from 0 to 9. Casting an integer outside that range gives an unnamed
            /// value whose ToString returns the number itself, not a name.
            /// </summary>
            Unknown = 0,
            BitLockerNotCapable = 1,
            FullyDecrypted = 2,
            FullyEncrypted = 3,
            FullyEncryptedUsedSpaceOnly = 4,
            EncryptionInProgress = 5,
            DecryptionInProgress = 6,
            EncryptionPaused = 7,
            DecryptionPaused = 8,
            EncryptedSuspended = 9
        }
        //------------
        public enum AllDrivesStatus
        {
            /// <summary>
            /// Unknown is 4 and not 0, so default(AllDrivesStatus) and an unset field of this type
            /// read as NotEncrypted.
            /// </summary>
            NotEncrypted = 0,
            EncryptedWithNoLockedDrives = 1,
            EncryptedWithLockedDrives = 2,
            SomeEncrypted = 3,
            Unknown = 4
        }
        //------------
        public enum EncryptionType
        {
            /// <summary>
            /// Values are implicit, starting at 0. The three legacy entries take 0 to 2, then CBC,
            /// XTS and ECB each take three values ordered 128, 192 and 256. So AES_CBC_128 is 3,
            /// AES_XTS_256 is 8 and AES_ECB_256 is 11. Inserting a member shifts every value after
            /// it.
            /// </summary>
            AES_Legacy_256_0,
            AES_Legacy_256,
            AES_Legacy_256_1,
            AES_CBC_128,
            AES_CBC_192,
            AES_CBC_256,
            AES_XTS_128,
            AES_XTS_192,
            AES_XTS_256,
            AES_ECB_128,
            AES_ECB_192,
            AES_ECB_256
        }
        //------------
        public static readonly List<string> stringSupportedDrivers = new List<String>()
        {
            "DellFDE",
            "MAWHDD",
            "PGPdisk",
            "SgeFlt",
            "SBAlg",
            "SbAlg",
            "prot_2k",
            "BeFlt",
            "BEFLT",
            "SDDisk2K",
            "EPHDXLAT",
            "SDFltDrv",
            "MfeEpePc",
            "cmgfve",
            "CmgShieldCEF",
            "CredCEF",
            "CmgShieldFFE",
            "AES",
            "dcpp2k",
            "dcppvist",
            "dlpfde",
            "klfde",
            "DCR",
            "DLCrypt",
            "eedDiskEncryptionDriver",
            "sfcrypt",
            "dcrypt",
            "Sophos SafeGuard",
            "truecrypt",
            "veracrypt",
            "fvevol"
        };

        //------------
        public static readonly List<string> stringSupportedDriversHW = new List<String>()
        {
            "DellFDE",
            "CmgShieldFFE",
            "SDFltDrv",
            "SDDisk2K",
            "cmgfve",
            "CmgShieldCEF",
            "CredCEF",
            "PGPdisk",
            "SgeFlt",
            "SBAlg",
            "SbAlg",
            "prot_2k",
            "BeFlt",
            "EPHDXLAT",
            "MAWHDD",
            "SDFltDrv",
            "MfeEpePc",
            "truecrypt",
            "veracrypt",
            "dlpfde",
            "klfde",
            "eedDiskEncryptionDriver",
            "Sophos SafeGuard",
            "dcrypt",
            "fvevol"
        };

        /// <summary>
        /// The driver and process lists are static readonly, which fixes the reference but not the
        /// contents, so Add or Remove still changes the shared list. List&lt;string&gt;.Contains
        /// compares strings case-sensitively, which is why the driver list spells some names in two
        /// casings, such as SBAlg and SbAlg. Every entry of the HW driver list also appears in the
        /// main driver list, which has extra names such as AES and DCR.
        /// </summary>
        public static readonly List<string> stringSupportedProcesses = new List<String>()
        {
            "Prot_srv",
            "SgeCtl",
            "MfeEpeHost",
            "Dell.SecurityFramework.Agent",
            "DPAgent"
        };

        /// <summary>
        /// The single entry here also appears in stringSupportedProcesses, so this list is a subset
        /// of that one.
        /// </summary>
        public static readonly List<string> stringSupportedProcessesHW = new List<String>()
        {
            "Dell.SecurityFramework.Agent"
        };
    }
}
