#!/usr/bin/env bash
# Builds the program and runs every test under Xvfb; ends with the line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/WinScraper.Tests -c Release -nologo -v q -clp:ErrorsOnly

out=tests/WinScraper.Tests/bin/Release/net48
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
report="$(mktemp)"

# A fresh data folder: no run sees another's licence, settings or templates.
export XDG_DATA_HOME="$(mktemp -d)"
export WINSCRAPER_REPO="$PWD"

status=0
xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" "$out/WinScraper.Tests.dll" -noshadow -xml "$report" || status=$?

python3 - "$report" <<'PY'
import sys, xml.etree.ElementTree as ET
assemblies = ET.parse(sys.argv[1]).getroot().findall("assembly")
total = lambda key: sum(int(a.get(key, 0)) for a in assemblies)
print(f"{total('passed')} passed, {total('failed') + total('errors')} failed, {total('skipped')} skipped")
PY
exit "$status"
