#!/usr/bin/env bash
# Starts the stand-in servers (stubs/server.py) with stubs/seed.json or the seed file given,
# then builds and starts the client. Log in as alice / alice123 at http://127.0.0.1:8080.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
seed="$(realpath "${1:-$here/seed.json}")"
bash "$here/setup.sh"
python3 "$here/server.py" "$seed" --cert "$here/certs/cert.pem" --key "$here/certs/key.pem" &
server=$!
trap 'kill $server' EXIT
cd "$here/.."
dotnet build src/ClientApp.csproj -c Release
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then mono src/bin/Release/net48/ClientApp.exe
else xvfb-run -a mono src/bin/Release/net48/ClientApp.exe; fi
