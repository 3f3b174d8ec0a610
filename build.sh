#!/usr/bin/env bash
# Builds src, stubs and tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build M91FastHall.slnx -c Release -nologo -v quiet

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

set +e
mono "$runner" tests/bin/Release/net48/M91FastHall.Tests.dll -noappdomain -parallel none | tee /tmp/m91-test-output.txt
status=${PIPESTATUS[0]}
set -e

# The runner's summary reads "Total: T, Errors: E, Failed: F, Skipped: S, ..."; print the closing line.
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/m91-test-output.txt | tail -n 1)
if [ -z "$summary" ]; then
    echo "0 passed, 1 failed"
    exit 1
fi
read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed"
exit "$status"
