#!/usr/bin/env bash
# Builds every project and runs every test: the .NET test projects through `dotnet test`, and the
# net48 WinForms tests and the editor example's job checks under Mono with Xvfb. Prints
# "N passed, N failed" last, and exits non-zero when a build or a test fails.
set -u
cd "$(dirname "$0")/.."
dotnet build Program.sln -nologo -v q -clp:ErrorsOnly || exit 1

rc=0; passed=0; failed=0
log=$(mktemp)
dotnet test Program.sln --no-build -nologo 2>&1 | tee "$log"
[ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
while read -r f p; do passed=$((passed + p)); failed=$((failed + f)); done < <(
	sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+),.*/\1 \2/p' "$log")

runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe 2>/dev/null)
for dll in tests/*/bin/*/Debug/net48/*.Tests.dll; do
	[ -f "$dll" ] || continue
	xvfb-run -a mono "$runner" "$dll" 2>&1 | tee "$log"
	[ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
	while read -r t e f s; do passed=$((passed + t - e - f - s)); failed=$((failed + e + f)); done < <(
		sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$log")
done

# The editor example checks each of its jobs and prints "ok" or "FAILED" for each.
demo=examples/SyntaxEditorDemo/bin/SyntaxEditorDemo/Debug/net48/SyntaxEditorDemo.exe
if [ -f "$demo" ]; then
	xvfb-run -a mono "$demo" --run-jobs 2>&1 | tee "$log"
	[ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
	passed=$((passed + $(grep -c '^ok ' "$log"))); failed=$((failed + $(grep -c '^FAILED' "$log")))
fi
rm -f "$log"
[ "$failed" -eq 0 ] || rc=1
echo "$passed passed, $failed failed"
exit $rc
