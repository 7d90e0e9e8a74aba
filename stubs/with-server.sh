#!/usr/bin/env bash
# Runs a command beside the local stub server: installs Mono when missing, runs setup.sh (local CA,
# /etc/hosts), builds the solution, starts the stub server with the seed in $SEED (default: the
# example site), puts the browser stand-in on PATH, runs the command and stops the server again.
# Run as root.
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
# The browser stand-in, put on PATH under the links the plug-in opens (see stubs/browser.sh).
browser=$(mktemp -d)
trap 'kill $server 2>/dev/null; rm -rf "$browser"' EXIT
for url in $(grep -rhoE 'https://(developer\.api\.autodesk\.com/authentication/v2/logout|www\.food4rhino\.com/[^"]+)' FormaRhino/src | sed 's#^https://##' | sort -u); do
  mkdir -p "$browser/https:/${url%/*}" && ln -s "$PWD/stubs/browser.sh" "$browser/https:/$url"
done
export PATH="$browser:$PATH" FORMA_BROWSER_LOG="$browser/opened.log"
for _ in $(seq 100); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break
  kill -0 $server 2>/dev/null || { cat /tmp/formastub.log; exit 1; }
  sleep 0.2
done
"$@"
