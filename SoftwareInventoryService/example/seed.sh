#!/usr/bin/env bash
# Seeds a machine for a try of the inventory scans in the folder $1: a Mono registry
# ($1/registry: the service keys, the Uninstall and ProfileList keys, one application for the
# machine and one in a user's hive), the stand-ins' data ($1/stubdata: a service and a Windows
# Installer component), and program files ($1/pf: the applications' executables, a Store package
# and a program that no application claims). With "add NAME" it adds an application NAME to the
# machine's Uninstall key instead.
set -euo pipefail
TRY=$(realpath -m "$1")
HKLM=$TRY/registry/LocalMachine
UNINSTALL=software/microsoft/windows/currentversion/uninstall
SID=s-1-5-21-1001

# key FOLDER NAME VALUE ...: a registry key with string values.
key() {
  mkdir -p "$1"
  local file=$1/values.xml
  shift
  { echo '<values>'; while [ $# -gt 0 ]; do echo "<value name=\"$1\" type=\"string\">$2</value>"; shift 2; done; echo '</values>'; } > "$file"
}

if [ "${2:-}" = add ]; then
  key "$HKLM/$UNINSTALL/${3,,}" DisplayName "$3" DisplayVersion 1.0 Publisher "Example" UninstallString "$TRY/pf/$3/uninstall.exe"
  exit 0
fi

mkdir -p "$HKLM"/system/currentcontrolset/services/{galnedex,quasaliasngsvc} "$TRY/stubdata" \
  "$TRY"/pf/{Acme,SketchPad,Tools,WindowsApps/Contoso.Notes_1.2.0.0_x64__8wekyb3d8bbwe}
key "$HKLM/software/microsoft/windows nt/currentversion/profilelist/$SID" ProfileImagePath "C:\\Users\\alice"
key "$HKLM/$UNINSTALL/{6f1a2b3c-0000-4000-8000-00000000a001}" DisplayName "Acme Editor" DisplayVersion 2.1.0 \
  Publisher "Acme Corp" InstallLocation "$TRY/pf/Acme" UninstallString "MsiExec.exe /X{6F1A2B3C-0000-4000-8000-00000000A001}" InstallDate 20260301
key "$TRY/registry/Users/$SID/$UNINSTALL/sketchpad" DisplayName "Sketch Pad" DisplayVersion 0.9 Publisher "Sketch Pad Team" \
  InstallLocation "$TRY/pf/SketchPad" UninstallString "$TRY/pf/SketchPad/uninstall.exe"

# Small files standing in for the programs (a PE header is not needed for the evidence).
for f in Acme/acme.exe Acme/acmesvc.exe SketchPad/sketchpad.exe Tools/cleaner.exe WindowsApps/Contoso.Notes_1.2.0.0_x64__8wekyb3d8bbwe/Notes.exe; do
  echo "$f" > "$TRY/pf/$f"
done
cat > "$TRY/pf/WindowsApps/Contoso.Notes_1.2.0.0_x64__8wekyb3d8bbwe/AppxManifest.xml" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">
  <Identity Name="Contoso.Notes" Publisher="CN=Contoso" Version="1.2.0.0" ProcessorArchitecture="x64" />
  <Properties><DisplayName>Contoso Notes</DisplayName><PublisherDisplayName>Contoso</PublisherDisplayName></Properties>
  <Applications><Application Id="App" Executable="Notes.exe" EntryPoint="Contoso.Notes.App" /></Applications>
</Package>
XML

echo "acmesvc running auto own $TRY/pf/Acme/acmesvc.exe Acme Update Service" > "$TRY/stubdata/services"
echo "{6F1A2B3C-0000-4000-8000-00000000A001} {6F1A2B3C-0000-4000-8000-00000000C001} machine - local $TRY/pf/Acme/acme.exe" > "$TRY/stubdata/msi"
