#!/usr/bin/env bash
# Builds the net48 forms (src/Lockbox.Forms) with their tests and runs the tests under Mono in Xvfb.
# Needs Debian's mono-complete, xvfb and xauth; exits non-zero when a test fails or the run breaks.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Lockbox.Forms.Tests/Lockbox.Forms.Tests.csproj -c Release -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
log=$(mktemp)
xvfb-run -a timeout 300 mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/Lockbox.Forms.Tests/bin/Release/net48/Lockbox.Forms.Tests.dll 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
# The runner's "Total: T, Errors: E, Failed: F, Skipped: S" line, also as a plain count line.
read -r total errors failed skipped < <(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1 | tr -cd '0-9 \n')
rm -f "$log"
[ -n "${total:-}" ] || { echo "forms: the test runner gave no summary (exit $rc)"; exit 1; }
echo "forms: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
exit $rc
