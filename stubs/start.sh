#!/bin/sh
# Starts the launcher with its stand-ins: the game's server (stubs/server), Discord's IPC socket
# (stubs/discord) and the game (stubs/game). Everything is built into build/.
set -e
cd "$(dirname "$0")/.."
export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-/tmp}"
for p in src stubs/server stubs/discord; do dotnet build "$p" -v q -o "build/$(basename "$p")"; done
mkdir -p build/builds
dotnet build/server/StubServer.dll --urls http://localhost:5080 --builds build/builds &
server=$!
dotnet build/discord/StubDiscord.dll &
trap 'kill $server $! 2>/dev/null' EXIT
echo http://localhost:5080 > build/src/server.txt
echo "$PWD/stubs/game" > build/src/game.txt
build/src/BatlaLauncher
