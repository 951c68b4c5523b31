#!/usr/bin/env bash
# Starts the game: builds the host example (stubs/GameHost, the game on the Godot stand-in) and runs it.
# Commands are typed on standard input: wait SECONDS, click X Y, hold X Y SECONDS, key NAME, press TEXT,
# type TEXT, screen. Arguments go to the host (--size WxH).
set -euo pipefail
cd "$(dirname "$0")/.."
export SUPREME_SERVER_URL="${SUPREME_SERVER_URL:-ws://127.0.0.1:5080/play}"
export SUPREME_VERSION_URL="${SUPREME_VERSION_URL:-http://127.0.0.1:5080/version.json}"
build=$(dotnet build stubs/GameHost/GameHost.csproj -nologo -v q 2>&1) || { echo "$build" >&2; exit 1; }
exec dotnet stubs/GameHost/bin/Debug/net10.0/GameHost.dll "$@"
