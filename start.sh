#!/usr/bin/env bash
# Starts the program: the stub server with the example site, then the host stand-in with the
# plug-in loaded, reading commands from standard input (type Forma). Run as root.
exec bash "$(dirname "$0")/stubs/with-server.sh" mono examples/FormaHost/bin/Debug/net48/FormaHost.exe FormaRhino/src/bin/Debug/net48/FormaRhino.dll
