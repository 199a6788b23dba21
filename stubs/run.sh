#!/bin/bash
# Starts one program with the stand-ins it needs: stubs/run.sh dsu|swift|quickon|updater
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
source "$ROOT/stubs/setup.sh"
set -e
dotnet dev-certs https >/dev/null 2>&1 || true
case "$1" in
  dsu) exec dotnet run --project "$ROOT/DeviceSearchUtility/DeviceSearchUtility.csproj" ;;
  swift) exec dotnet run --project "$ROOT/Swift/Swift.csproj" ;;
  quickon) cd "$ROOT/ConfigurationAPITest" && exec dotnet run --project ConfigurationAPITest.csproj ;;  # its working folder holds the AWS policy file
  updater) exec dotnet run --project "$ROOT/AutoUpdateExe/AutoUpdateExe.csproj" < /dev/null ;;
  *) echo "usage: stubs/run.sh dsu|swift|quickon|updater" >&2; exit 2 ;;
esac
