#!/usr/bin/env bash
# Seeds an SCCM client for a try of DalvoVel into the folder given: Mono's registry (registry/),
# the services that the advapi32 stand-in answers from (data/services), the client's WMI that the
# WMI stand-in answers from (wmi/) and the client's folder (CCM/). The client is unhealthy:
# ccmexec is stopped and its key lacks Start and DelayedAutostart, and EnableDCOM is "N"; its WMI
# answers and its inventories ran yesterday. Then run with
#   MONO_REGISTRY_PATH=<folder>/registry SECURITY_STUB_DATA=<folder>/data SECURITY_WMI_DATA=<folder>/wmi
set -euo pipefail
mkdir -p "$1/data" "$1/CCM" "$1/wmi/root/cimv2" "$1/wmi/root/ccm/invagt"
dir=$(cd "$1" && pwd)

cat > "$dir/data/services" <<'END'
winmgmt running auto shared svchost.exe Windows Management Instrumentation
lanmanserver running auto shared svchost.exe Server
rpcss running auto shared svchost.exe Remote Procedure Call (RPC)
bits running demand shared svchost.exe Background Intelligent Transfer Service
ccmexec stopped auto own CcmExec.exe SMS Agent Host
END

MONO_REGISTRY_PATH="$dir/registry" CCM="$dir/CCM/" csharp -e '
var hklm = @"HKEY_LOCAL_MACHINE\";
Microsoft.Win32.Registry.SetValue(hklm + @"SOFTWARE\Microsoft\Ole", "EnableDCOM", "N");
Microsoft.Win32.Registry.SetValue(hklm + @"SOFTWARE\Microsoft\SMS\Client\Configuration\Client Properties", "Local SMS Path", Environment.GetEnvironmentVariable("CCM"));
foreach (var name in new[] { "winmgmt", "lanmanserver", "rpcss", "bits" })
    Microsoft.Win32.Registry.SetValue(hklm + @"System\CurrentControlSet\Services\" + name, "Start", 2);
Microsoft.Win32.Registry.SetValue(hklm + @"System\CurrentControlSet\Services\ccmexec", "ImagePath", Environment.GetEnvironmentVariable("CCM") + "CcmExec.exe");
'

# WMI: the boot and the last inventory cycles (hardware ...1, software ...2) were yesterday, as DMTF dates in UTC.
yesterday=$(date -u -d yesterday +%Y%m%d%H%M%S).000000+000
cat > "$dir/wmi/root/cimv2/Win32_OperatingSystem.json" <<END
[ { "LastBootUpTime": { "DateTime": "$yesterday" } } ]
END
cat > "$dir/wmi/root/cimv2/Win32_ComputerSystem.json" <<'END'
[ { "Domain": "CORP" } ]
END
cat > "$dir/wmi/root/ccm/SMS_Client.json" <<'END'
[ { "ClientVersion": "5.00.9106.1000" } ]
END
cat > "$dir/wmi/root/ccm/SMS_Authority.json" <<'END'
[ { "Name": "SMS:P01", "CurrentManagementPoint": "mp01.corp.example" } ]
END
cat > "$dir/wmi/root/ccm/invagt/InventoryActionStatus.json" <<END
[
  { "InventoryActionID": "{00000000-0000-0000-0000-000000000001}", "LastCycleStartedDate": { "DateTime": "$yesterday" } },
  { "InventoryActionID": "{00000000-0000-0000-0000-000000000002}", "LastCycleStartedDate": { "DateTime": "$yesterday" } }
]
END
echo "seeded $dir"
