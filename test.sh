#!/usr/bin/env bash
# Builds everything into out/ and runs every test, in the environment the service runs in (README).
# The tests run in a network namespace of their own, with only a loopback interface.
set -eu
cd "$(dirname "$0")"
export LANG=en_US.ISO-8859-1 MONO_IOMAP=all MONO_REGISTRY_PATH="$(mktemp -d)"
dotnet build IxteTix.sln
unshare -n bash -c 'ip link set lo up && dotnet test tests/IxteTix.Tests.csproj --no-build'
