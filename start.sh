#!/usr/bin/env bash
# Starts the patch server stand-in, then the built launcher under Mono with the stand-ins.
# Arguments go to the launcher: ./start.sh [--update-once] [--config FILE]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
python3 "$here/stubs/patch-server/server.py" &
server=$!
trap 'kill "$server" 2>/dev/null' EXIT
sleep 1
MONO_PATH="$here/stubs/wpf/bin" LD_LIBRARY_PATH="$here/stubs/user32/bin" MONO_IOMAP=all \
    mono "$here/src/bin/Debug/net48/Launcher.exe" "$@"
