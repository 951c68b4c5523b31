#!/usr/bin/env bash
# Starts the game: builds the host example (stubs/GameHost, the game on the Godot stand-in) and runs it.
# Commands are typed on standard input: wait SECONDS, click X Y, hold X Y SECONDS, key NAME, press TEXT,
# type TEXT, screen. Arguments go to the host (--size WxH).
# Online play goes to the server stand-in (stubs/Server) on 127.0.0.1:SUPREME_PORT (default 5080): started
# here unless one already answers there (a second game joins it), and stopped when the game that started it
# ends. SUPREME_LATEST_VERSION (default 1) is the version it declares.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${SUPREME_PORT:-5080}"
export SUPREME_SERVER_URL="${SUPREME_SERVER_URL:-ws://127.0.0.1:$port/play}"
export SUPREME_VERSION_URL="${SUPREME_VERSION_URL:-http://127.0.0.1:$port/version.json}"
build=$(dotnet build stubs/GameHost/GameHost.csproj -nologo -v q 2>&1) || { echo "$build" >&2; exit 1; }
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! answers; then
    build=$(dotnet build stubs/Server/Server.csproj -nologo -v q 2>&1) || { echo "$build" >&2; exit 1; }
    Logging__LogLevel__Default=Warning dotnet stubs/Server/bin/Debug/net10.0/Server.dll \
        --urls "http://127.0.0.1:$port" --latest-version "${SUPREME_LATEST_VERSION:-1}" >&2 &
    server=$!
    trap 'kill "$server" 2>/dev/null; wait "$server" 2>/dev/null || true' EXIT
    for _ in $(seq 100); do answers && break; sleep 0.2; done
fi
dotnet stubs/GameHost/bin/Debug/net10.0/GameHost.dll "$@"
