#!/usr/bin/env bash
# The test command: runs the xunit tests under Mono (windows under Xvfb) and prints 'N passed, N failed'.
set -uo pipefail
cd "$(dirname "$0")/.."
out=tests/Lanvino.Tests/bin/Release
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
export MONO_IOMAP=all
xvfb-run -a mono "$runner" "$out/Lanvino.Tests.dll" -noshadow -parallel none -xml /tmp/lanvino-tests.xml "$@"
rc=$?
python3 - <<'PY'
import xml.etree.ElementTree as T
a = T.parse('/tmp/lanvino-tests.xml').getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $rc
