#!/usr/bin/env bash
# Starts the IxteTix service from out/ under mono-service, in the foreground; Ctrl-C or SIGTERM stops it.
# The registry lives in out/registry; on the first start it is seeded with wirnsip=127.0.0.1 and the NTP and
# DNS upstreams ntpip=127.0.0.61, dnsserver=127.0.0.62 (the stand-ins, README).
cd "$(dirname "$0")/out"
export LANG=en_US.ISO-8859-1 MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/registry"
conf="$MONO_REGISTRY_PATH/LocalMachine/software/ixtetix/configuration"
if [ ! -f "$conf/values.xml" ]; then
	mkdir -p "$conf"
	echo '<values><value name="wirnsip" type="string">127.0.0.1</value><value name="ntpip" type="string">127.0.0.61</value><value name="dnsserver" type="string">127.0.0.62</value><value name="ssdpAddress" type="string">127.0.0.1:1900</value></values>' > "$conf/values.xml"
fi
rm -f ixtetix.lock   # left behind when the service ends its own process on stop
exec mono-service --no-daemon -l:ixtetix.lock IxteTix.exe
