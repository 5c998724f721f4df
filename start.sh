#!/usr/bin/env bash
# Starts the IxteTix service from out/ under mono-service, in the foreground; Ctrl-C or SIGTERM stops it.
# out/StartIxtetixMinimized.bat (the tray's starter) does it: registry in out/registry, first start seeds wirnsip=127.0.0.1.
exec "$(dirname "$0")/out/StartIxtetixMinimized.bat"
