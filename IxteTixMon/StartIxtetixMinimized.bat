#!/usr/bin/env bash
# Starts the IxteTix service from this folder under mono-service, in the background; SIGTERM stops it.
# The tray (IxteTixMon.exe) runs this when there is no service manager, and finds and stops IxteTix by
# process name, which Mono takes from the executable file (for a process the tray did not start itself):
# so mono runs here as a link named IxteTix, in a process of its own.
# The registry lives in registry/ unless MONO_REGISTRY_PATH is set; the first start seeds it as ../start.sh does.
cd "$(dirname "$0")"
export LANG=en_US.ISO-8859-1 MONO_IOMAP=all MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$PWD/registry}"
conf="$MONO_REGISTRY_PATH/LocalMachine/software/ixtetix/configuration"
if [ ! -f "$conf/values.xml" ]; then
	mkdir -p "$conf"
	echo '<values><value name="wirnsip" type="string">127.0.0.1</value><value name="ntpip" type="string">127.0.0.61</value><value name="dnsserver" type="string">127.0.0.62</value><value name="ssdpAddress" type="string">127.0.0.1:1900</value></values>' > "$conf/values.xml"
fi
rm -f ixtetix.lock   # left behind when the service ends its own process on stop
ln -f "$(readlink -f "$(command -v mono)")" IxteTix
./IxteTix /usr/lib/mono/4.5/mono-service.exe -l:ixtetix.lock IxteTix.exe < /dev/null > /dev/null 2>&1 &   # what mono-service runs
