#!/usr/bin/env bash
# Starts the IxteTix service from out/ under mono-service, in the foreground; Ctrl-C or SIGTERM stops it.
# The registry lives in out/registry; wirnsip (the address it serves) is 127.0.0.1 unless set there.
cd "$(dirname "$0")/out"
export LANG=en_US.ISO-8859-1 MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/registry"
exec mono-service --no-daemon -l:ixtetix.lock IxteTix.exe
