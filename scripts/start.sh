#!/usr/bin/env bash
# Starts pcscd, the fiscal card and the fiscal data server stand-ins, then the example front
# program; stops what it started when the example ends. DETAIL_LEVEL (simple, normal, detailed)
# is the card's detail level.
set -u
source "$(dirname "$0")/stands.sh"
cd "$ROOT"
dotnet build examples/FrontExample/FrontExample.csproj -c Release -v quiet -nologo > "$RUN_DIR/build.log" 2>&1 || { cat "$RUN_DIR/build.log"; exit 1; }
start_pcscd
start_server "${DETAIL_LEVEL:-normal}" || exit 1
start_card "${DETAIL_LEVEL:-normal}"
mono examples/FrontExample/bin/Release/net48/FrontExample.exe "$RUN_DIR/data"
