#!/bin/sh
# Stand-in for the web browser that the plug-in opens its links in (log-out page, update download).
# Mono's shell-execute runs a URL as the program it finds under the URL's own path on PATH, so
# stubs/with-server.sh links this script there under the fixed URLs the plug-in opens. It records
# each URL it is asked to open, one a line, in $FORMA_BROWSER_LOG.
echo "https://${0#*/https://}" >> "${FORMA_BROWSER_LOG:-/tmp/formabrowser.log}"
