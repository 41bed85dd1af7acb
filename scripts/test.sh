#!/usr/bin/env bash
# Builds everything and runs the tests under Mono; ends with "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet build alveLix.slnx -nologo -v q
set +e
log=$(mktemp)
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
    src/alveLix.Tests/bin/Debug/net48/alveLix.Tests.exe -noshadow | tee "$log"
rc=${PIPESTATUS[0]}
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1)
total=$(echo "$summary" | sed 's/Total: \([0-9]*\).*/\1/'); failed=$(echo "$summary" | sed 's/.*Failed: \([0-9]*\).*/\1/')
errors=$(echo "$summary" | sed 's/.*Errors: \([0-9]*\).*/\1/'); skipped=$(echo "$summary" | sed 's/.*Skipped: \([0-9]*\).*/\1/')
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $rc
