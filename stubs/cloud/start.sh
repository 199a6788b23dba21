#!/bin/bash
# Starts the cloud stand-in (stands in for the outside servers) in the background on 127.0.0.1:443, building it
# first if needed; waits until it answers and prints its PID (also in cloud.pid; log in cloud.log). Run setup.sh first.
set -e
cd "$(dirname "$0")"
if [ -f cloud.pid ] && kill -0 "$(cat cloud.pid)" 2>/dev/null; then cat cloud.pid; exit 0; fi
if [ ! -f bin/out/CloudStandIn.dll ] || [ -n "$(find Program.cs CloudStandIn.csproj -newer bin/out/CloudStandIn.dll)" ]; then
  dotnet build CloudStandIn.csproj -c Release -o bin/out -nologo -v q >&2
fi
# the program keeps none of the caller's other descriptors (a `flock FILE -c` caller's lock would stay held by it)
for fd in $(ls /proc/$$/fd); do [ "$fd" -gt 2 ] && [ "$fd" -lt 255 ] && eval "exec $fd>&-"; done
setsid dotnet bin/out/CloudStandIn.dll > cloud.log 2>&1 < /dev/null &
echo $! > cloud.pid
for _ in $(seq 1 120); do
  if (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then cat cloud.pid; exit 0; fi
  kill -0 "$(cat cloud.pid)" 2>/dev/null || { cat cloud.log >&2; exit 1; }
  sleep 0.5
done
echo "cloud stand-in did not answer on 127.0.0.1:443" >&2
exit 1
