#!/bin/bash
# Starts the device stand-in (stands in for the device; see README.md) in the background, building it
# first if needed; waits until its welcome answers and prints its PID (also in NAME.pid; log in NAME.log).
# Usage: start.sh [NAME]   (NAME defaults to "device"; give another NAME, with other DEVICE_* settings,
# for a second device). Stop it with stop.sh [NAME]. Run setup.sh first.
set -e
cd "$(dirname "$0")"
NAME="${1:-device}"
if [ -f "$NAME.pid" ] && kill -0 "$(cat "$NAME.pid")" 2>/dev/null; then cat "$NAME.pid"; exit 0; fi
if [ ! -f bin/out/Device.dll ] || [ -n "$(find ./*.cs Device.csproj -newer bin/out/Device.dll)" ]; then
  # build beside, then swap: a device that is running keeps its (deleted) files
  rm -rf bin/next
  dotnet build Device.csproj -c Release -o bin/next -nologo -v q >&2
  rm -rf bin/out
  mv bin/next bin/out
fi
# the program keeps none of the caller's other descriptors (a `flock FILE -c` caller's lock would stay held by it)
for fd in $(ls /proc/$$/fd); do [ "$fd" -gt 2 ] && [ "$fd" -lt 255 ] && eval "exec $fd>&-"; done
setsid dotnet bin/out/Device.dll > "$NAME.log" 2>&1 < /dev/null &
echo $! > "$NAME.pid"
export -p | grep '^declare -x DEVICE_' > "$NAME.env" || true   # its settings, for the systemctl stand-in
url="${DEVICE_HTTPS_URLS:-https://127.0.0.1:8443}"
url="${url%%;*}"
for _ in $(seq 1 120); do
  if curl -gskf "$url/api/_/welcome" >/dev/null 2>&1; then cat "$NAME.pid"; exit 0; fi
  kill -0 "$(cat "$NAME.pid")" 2>/dev/null || { cat "$NAME.log" >&2; exit 1; }
  sleep 0.5
done
echo "device stand-in did not answer on $url" >&2
exit 1
