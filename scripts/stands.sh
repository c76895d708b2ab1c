# Sourced by test.sh and start.sh: starts the stand-ins that the plug-in needs on this machine
# (pcscd with vsmartcard's virtual reader, the fiscal card, the fiscal data server) and stops only
# what it started.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
OFM_SERVER_PORT=${OFM_SERVER_PORT:-17011}
export OFM_SERVER_PORT
STARTED=()
RUN_DIR=$(mktemp -d /tmp/uzfm-run.XXXXXX)

start_pcscd() {
  if pgrep -x pcscd > /dev/null; then return; fi
  pcscd -f > "$RUN_DIR/pcscd.log" 2>&1 &
  STARTED+=($!)
  sleep 1
}

start_server() {
  python3 "$ROOT/stubs/ofm-server/server.py" --port "$OFM_SERVER_PORT" --detail-level "${1:-normal}" > "$RUN_DIR/server.log" 2>&1 &
  STARTED+=($!)
  for _ in $(seq 50); do
    grep -q "fiscal data server" "$RUN_DIR/server.log" 2> /dev/null && return
    sleep 0.1
  done
  echo "the fiscal data server stand-in did not start:" >&2; cat "$RUN_DIR/server.log" >&2; return 1
}

start_card() {
  python3 "$ROOT/stubs/fiscal-card/card.py" --detail-level "${1:-normal}" > "$RUN_DIR/card.log" 2>&1 &
  STARTED+=($!)
  sleep 1
}

stop_started() {
  for pid in "${STARTED[@]}"; do kill "$pid" 2> /dev/null; done
  wait 2> /dev/null
  rm -rf "$RUN_DIR"
}
trap stop_started EXIT

xunit_console() {
  local packages
  packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
  echo "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
}
