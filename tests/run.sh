#!/usr/bin/env bash
# The test command: runs the xunit tests under Mono (windows under Xvfb) and prints 'N passed, N failed'.
set -uo pipefail
cd "$(dirname "$0")/.."
out=tests/Lanvino.Tests/bin/Release
[ -n "${LANVINO_BUILD_SLOT:-}" ] && out=/tmp/slots/$LANVINO_BUILD_SLOT/Lanvino.Tests/bin/Release
xml=/tmp/lanvino-tests${LANVINO_BUILD_SLOT:+-$LANVINO_BUILD_SLOT}.xml
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
export MONO_IOMAP=all
xvfb-run -a mono "$runner" "$out/Lanvino.Tests.dll" -noshadow -parallel none -xml "$xml" "$@"
rc=$?
python3 - "$xml" <<'PY'
import sys, xml.etree.ElementTree as T
a = T.parse(sys.argv[1]).getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $rc
