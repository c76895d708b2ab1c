#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, with pcscd and the fiscal data server stand-in
# running (the tests insert their own fiscal cards). Ends with the line "N passed, N failed".
set -u
source "$(dirname "$0")/stands.sh"
cd "$ROOT"
dotnet build tests/Tests.csproj -c Release -v quiet -nologo || exit 1
dotnet build examples/FrontExample/FrontExample.csproj -c Release -v quiet -nologo || exit 1
start_pcscd
start_server normal || exit 1
# The plug-in's log goes to the console; it is kept in a file, and the runner's own lines shown.
mono "$(xunit_console)" tests/bin/Release/net48/Tests.dll -parallel none > "$RUN_DIR/tests.log" 2>&1
status=$?
cp "$RUN_DIR/tests.log" "$ROOT/tests/bin/tests.log"
grep -vE '^[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3} (INFO|WARN|ERROR) |^PRINT |^ *<' "$RUN_DIR/tests.log"
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$RUN_DIR/tests.log" | tail -n 1)
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
read -r total errors failed skipped <<< "$(echo "$summary" | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/')"
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
