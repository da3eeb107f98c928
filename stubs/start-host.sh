#!/usr/bin/env bash
# Starts the example host on the stand-ins: the modem stand-in on a pseudo-terminal made
# by socat, and the rasapi32 stand-in beside the host. Commands come from standard input;
# the modem stand-in is stopped when the host ends. Usage: stubs/start-host.sh [settings]
set -e
cd "$(dirname "$0")/.."
conf=$(realpath "${1:-stubs/modem.conf}")
out=examples/FusionHost/bin/Debug/net48
dotnet build -nologo -v q examples/FusionHost/FusionHost.csproj >&2
dotnet build -nologo -v q stubs/ModemStandIn/ModemStandIn.csproj >&2
gcc -shared -fPIC -o "$out/librasapi32.so" stubs/rasapi32.c
port=$(mktemp -u /tmp/ttyFusion.XXXXXX)
socat "pty,link=$port,raw,echo=0,min=0,time=1" EXEC:"mono stubs/ModemStandIn/bin/Debug/net48/ModemStandIn.exe $conf" &
modem=$!
trap 'kill $modem 2>/dev/null' EXIT
while [ ! -e "$port" ]; do sleep 0.1; done
# Waits until the modem answers, as a started card would.
exec 3<>"$port"
printf 'AT\r' >&3
for i in $(seq 300); do grep -q OK <&3 && break; done
exec 3>&-
MONO_IOMAP=all LD_LIBRARY_PATH="$out" mono "$out/FusionHost.exe" "$port"
