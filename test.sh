#!/usr/bin/env bash
# Builds every part and runs the tests under Mono, on a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
set +e
timeout 1200 xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow | tee /tmp/ralvilor-tests.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/ralvilor-tests.log | tail -1)
if [ -n "$summary" ]; then
  read -r total errors failed skipped <<<"$(echo "$summary" | grep -o '[0-9]*' | tr '\n' ' ')"
  echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
fi
exit "$status"
