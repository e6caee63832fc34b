#!/usr/bin/env bash
# Builds the solution, starts the example site on a fresh database (MariaDB, content service stand-in,
# fastcgi-mono-server4, nginx), runs the tests under Mono, stops what it started and prints "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build Visualizer.sln -nologo -v q || exit 1
bash stubs/Host/db.sh dnn --fresh || exit 1
bash stubs/Host/start.sh || { bash stubs/Host/stop.sh; exit 1; }
rm -rf tests/Visualizer.Tests/TestResults
dotnet test tests/Visualizer.Tests/Visualizer.Tests.csproj --no-build --logger "trx;LogFileName=results.trx"
status=$?
bash stubs/Host/stop.sh
trx=tests/Visualizer.Tests/TestResults/results.trx
passed=$(grep -o 'passed="[0-9]*"' "$trx" 2>/dev/null | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$trx" 2>/dev/null | head -1 | tr -dc 0-9)
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ "${passed:-0}" -gt 0 ] || exit 1
