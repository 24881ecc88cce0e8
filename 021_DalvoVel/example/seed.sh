#!/usr/bin/env bash
# Seeds an SCCM client for a try of DalvoVel into the folder given: Mono's registry (registry/),
# the services that the advapi32 stand-in answers from (data/services) and the client's folder
# (CCM/). The client is unhealthy: ccmexec is stopped and its key lacks Start and
# DelayedAutostart, and EnableDCOM is "N". Then run with
#   MONO_REGISTRY_PATH=<folder>/registry SECURITY_STUB_DATA=<folder>/data
set -euo pipefail
mkdir -p "$1/data" "$1/CCM"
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

# WMI (pending the WMI stand-in): root\cimv2 Win32_OperatingSystem.LastBootUpTime and
# Win32_ComputerSystem.Domain; root\ccm SMS_Client.ClientVersion and SMS_Authority.Name
# ("SMS:" and the site code), .CurrentManagementPoint; root\ccm\invagt InventoryActionStatus
# (InventoryActionID, LastCycleStartedDate) for {00000000-0000-0000-0000-000000000001} and ...2.
echo "seeded $dir"
