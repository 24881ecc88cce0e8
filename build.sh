#!/usr/bin/env bash
# Builds everything (the native stand-ins of stubs/native, then the solution) and runs every test.
set -euo pipefail
shopt -s nullglob
cd "$(dirname "$0")"

# Each stubs/native/Name.c becomes libName.so, plus the other names its "aliases:" line lists.
mkdir -p stubs/native/out
for c in stubs/native/*.c; do
  name=$(basename "$c" .c)
  gcc -shared -fPIC -O2 -Wall -o "stubs/native/out/lib$name.so" "$c" -lpthread
  for alias in $(sed -n 's/.*aliases: *\([^*]*\).*/\1/p' "$c" | head -1); do
    cp "stubs/native/out/lib$name.so" "stubs/native/out/$alias"
  done
done

dotnet build Security.sln -c Release -nologo -v q

# net48 tests run under Mono's xunit console, net10.0 tests under dotnet test; each writes a report.
export MONO_IOMAP=all
results=$(mktemp -d)
status=0
xunit=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
for proj in tests/*/*.csproj; do
  name=$(basename "$proj" .csproj)
  dir=$(dirname "$proj")
  if grep -q '<TargetFramework>net48<' "$proj"; then
    # Windows Forms tests need a display: they run under xvfb-run.
    run=mono; grep -q 'System.Windows.Forms' "$proj" && run="xvfb-run -a mono"
    # A runner that hangs after writing its report is stopped and judged by the report.
    timeout -k 15 900 $run "$xunit" "$dir/bin/Release/net48/$name.dll" -noshadow -xml "$results/$name.xml" || [ -s "$results/$name.xml" ] || status=1
  else
    timeout -k 15 900 dotnet test "$proj" -c Release --no-build -nologo --logger "trx;LogFileName=$results/$name.trx" || [ -s "$results/$name.trx" ] || status=1
  fi
done
if python3 - "$results" <<'PY'
import glob, re, sys
passed = failed = 0
for f in glob.glob(sys.argv[1] + "/*"):
    text = open(f, encoding="utf-8", errors="replace").read()
    if f.endswith(".xml"):
        for m in re.finditer(r'<assembly [^>]*', text):
            a = m.group(0)
            passed += int(re.search(r'passed="(\d+)"', a).group(1))
            failed += int(re.search(r'failed="(\d+)"', a).group(1)) + int(re.search(r'errors="(\d+)"', a).group(1) if 'errors="' in a else 0)
    else:
        m = re.search(r'<Counters [^>]*', text)
        if m:
            passed += int(re.search(r'passed="(\d+)"', m.group(0)).group(1))
            failed += int(re.search(r'failed="(\d+)"', m.group(0)).group(1))
print(f"{passed} passed, {failed} failed")
sys.exit(1 if failed else 0)
PY
then :; else status=1; fi
exit $status
