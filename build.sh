#!/usr/bin/env bash
# Builds every part (stand-ins, engine and add-in with its payload, installer, host example, tests), then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$HOME/.cargo/bin:$PATH" DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
(cd Lanvino/core && cargo test --release --offline -q)
for project in Lanvino/Lanvino.csproj Cymelor/Setup.csproj examples/ExcelHost/ExcelHost.csproj tests/Lanvino.Tests/Lanvino.Tests.csproj; do
  dotnet build -c Release -nologo -v q "$project"
done
bash tests/run.sh
