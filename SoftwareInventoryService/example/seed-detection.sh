#!/usr/bin/env bash
# Seeds, on top of seed.sh's machine in the folder $1, what the antivirus and encryption detection
# look at: WMI data ($1/wmi: the sample data of stubs/wmi-data, with Security Center reporting ESET
# Endpoint Antivirus and Sentinel Agent), ESET's registry keys and definitions file, the Uninstall
# keys of ESET and VeraCrypt, the VeraCrypt driver among the services, and Dell Encryption's
# version key (its agent, a process named DPAgent, is started by the try).
set -euo pipefail
TRY=$(realpath -m "$1")
HKLM=$TRY/registry/LocalMachine
UNINSTALL=$HKLM/software/microsoft/windows/currentversion/uninstall

# key FOLDER NAME VALUE ...: a registry key with string values.
key() {
  mkdir -p "$1"
  local file=$1/values.xml
  shift
  { echo '<values>'; while [ $# -gt 0 ]; do echo "<value name=\"$1\" type=\"string\">$2</value>"; shift 2; done; echo '</values>'; } > "$file"
}

cp -r "$(dirname "$0")/../../stubs/wmi-data" "$TRY/wmi"
cat > "$TRY/wmi/root/SecurityCenter2/AntivirusProduct.json" <<JSON
[
  { "displayName": "ESET Endpoint Antivirus", "versionNumber": "9.1", "productState": { "UInt32": 266240 },
    "pathToSignedProductExe": "$TRY/pf/ESET/egui.exe", "pathToSignedReportingExe": "$TRY/pf/ESET/ekrn.exe" },
  { "displayName": "Sentinel Agent", "versionNumber": "23.1.2.400", "productState": { "UInt32": 397312 },
    "pathToSignedProductExe": "$TRY/pf/SentinelOne/SentinelUI.exe", "pathToSignedReportingExe": "$TRY/pf/SentinelOne/SentinelAgent.exe" }
]
JSON
mkdir -p "$TRY"/pf/{ESET/data/Updfiles,SentinelOne}
for f in ESET/egui.exe ESET/ekrn.exe ESET/data/Updfiles/lastupd.ver SentinelOne/SentinelAgent.exe; do
  echo "$f" > "$TRY/pf/$f"
done

key "$UNINSTALL/eset security" DisplayName "ESET Endpoint Antivirus" DisplayVersion 9.1.2051.0 Publisher "ESET" InstallLocation "$TRY/pf/ESET" UninstallString "$TRY/pf/ESET/uninstall.exe"
key "$HKLM/software/eset/eset security/currentversion/info" ProductVersion 9.1.2051.0 ScannerVersion "27400 (20230612)" AppDataDir "$TRY/pf/ESET/data/"
key "$UNINSTALL/veracrypt" DisplayName VeraCrypt DisplayVersion 1.26.7 Publisher IDRIX UninstallString "C:\\Program Files\\VeraCrypt\\VeraCrypt Setup.exe /u"
key "$HKLM/software/dell/dell data protection" ProductVersion 10.2.0
echo "veracrypt running system kernel C:\\Windows\\System32\\drivers\\veracrypt.sys VeraCrypt" >> "$TRY/stubdata/services"
