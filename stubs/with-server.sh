#!/usr/bin/env bash
# Runs a command beside the local stub server: installs Mono when missing, runs setup.sh (local CA,
# /etc/hosts), builds the solution, starts the stub server with the seed in $SEED (default: the
# example site), runs the command and stops the server again. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete libgdiplus
fi
bash stubs/setup.sh >/dev/null
dotnet build FormaRhino.slnx -nologo -v q
dotnet stubs/FormaStubServer/bin/Debug/net10.0/FormaStubServer.dll --seed "${SEED:-stubs/seed/example}" >/tmp/formastub.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break
  kill -0 $server 2>/dev/null || { cat /tmp/formastub.log; exit 1; }
  sleep 0.2
done
"$@"
