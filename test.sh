#!/usr/bin/env bash
# Builds everything and runs the tests against the local stub server (run as root).
exec bash "$(dirname "$0")/stubs/with-server.sh" dotnet test tests/FormaTests/FormaTests.csproj --no-build "$@"
