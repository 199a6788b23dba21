#!/bin/bash
# Stops the device stand-in (stands in for the device) that start.sh [NAME] started.
cd "$(dirname "$0")"
NAME="${1:-device}"
if [ -f "$NAME.pid" ]; then
  kill "$(cat "$NAME.pid")" 2>/dev/null || true
  rm -f "$NAME.pid"
fi
