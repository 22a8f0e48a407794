#!/usr/bin/env bash
# Starts the Gotify stand-in with the sample data and runs the example against it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Winify.slnx -v q -nologo
mkdir -p stubs/registry/bin && mcs -out:stubs/registry/bin/Setup.exe stubs/registry/Setup.cs && mono stubs/registry/bin/Setup.exe >/dev/null
port=${PORT:-8070}
mono stubs/GotifyServer/bin/Debug/net48/GotifyServer.exe "$port" stubs/GotifyServer/sample-data.json &
server=$!
trap 'kill $server' EXIT
sleep 2
mono examples/Example/bin/Debug/net48/Example.exe "http://127.0.0.1:$port" gotify secret "${1:-pelican}"
