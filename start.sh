#!/usr/bin/env bash
# The start command: builds when needed, starts the server stand-in (it prints the setup codes of
# both routes), prepares a run folder in which the program's Windows places resolve (its local
# application data, and the drives D: and C: under run/drives), and runs CylaVel under the
# display, or under Xvfb when there is none. Arguments go to the server stand-in.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
run=${CYLAVEL_RUN:-$root/run}
port=${CYLAVEL_PORT:-5080}
dotnet build CylaVel.slnx -v q -nologo
mkdir -p "$run/home" "$run/drives/d" "$run/drives/c" "$run/server-data" "$run/app"
dotnet stubs/Server/bin/Debug/net10.0/CylaVel.ServerStandIn.dll --urls "http://127.0.0.1:$port" --data "$run/server-data" \
  --storage-mode choose --bridge "$@" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
cp -r src/bin/Debug/net48/. "$run/app/"
# The program enrols at the server stand-in instead of its own origin.
sed -i "s#</configuration>#  <appSettings><add key=\"EnrollmentOrigin\" value=\"http://127.0.0.1:$port\" /></appSettings>\n</configuration>#" "$run/app/CylaVel.exe.config"
export HOME="$run/home" CYLAVEL_DRIVES="$run/drives"
cd "$run/app"
if [ -n "${DISPLAY:-}" ]; then mono CylaVel.exe --portable; else xvfb-run -a -s "-screen 0 1280x800x24" mono CylaVel.exe --portable; fi
