#!/usr/bin/env bash
# Starts the local stand-in server (stubs/server) in the background after stubs/setup.sh:
# builds it, waits until it answers over trusted TLS, prints its PID and log path.
# Run as root. Stop it with: kill "$(cat stubs/server/data/server.pid)"
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
server="$here/server"
data="${STUB_DATA_DIR:-$server/data}"
log="$data/server.log"
pidfile="$data/server.pid"
probe="https://api.velbedex.example:${STUB_PORT:-443}/api/updates/0"

bash "$here/setup.sh"
mkdir -p "$data"

if [ -s "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null && curl -sf -o /dev/null "$probe"; then
	echo "start-server.sh: already running, PID $(cat "$pidfile"), log $log"
	exit 0
fi

if curl -s -o /dev/null "$probe"; then
	echo "start-server.sh: another server already answers at $probe (port ${STUB_PORT:-443}); stop it first" >&2
	exit 1
fi

dotnet build "$server/StubServer.csproj" -nologo -v q -c Debug >"$data/build.log" 2>&1 \
	|| { cat "$data/build.log" >&2; exit 1; }

# Run from a copy, so that later builds of the solution don't overwrite the running files.
rm -rf "$data/bin"
cp -r "$server/bin/Debug/net10.0" "$data/bin"
STUB_HOME="$server" STUB_DATA_DIR="$data" setsid nohup dotnet "$data/bin/StubServer.dll" \
	>"$log" 2>&1 < /dev/null &
echo $! > "$pidfile"

for _ in $(seq 1 120); do
	if ! kill -0 "$(cat "$pidfile")" 2>/dev/null; then
		echo "start-server.sh: server exited, see $log" >&2
		cat "$log" >&2
		exit 1
	fi
	if curl -sf -o /dev/null "$probe"; then
		echo "start-server.sh: stand-in server running, PID $(cat "$pidfile"), log $log"
		exit 0
	fi
	sleep 0.5
done
echo "start-server.sh: server did not answer within 60 s, see $log" >&2
exit 1
