#!/bin/bash
# Installs and starts everything the programs need from stubs/ on this machine (run as root):
# Debian packages, the stand-in device (HTTPS API, mDNS, SSH account), the cloud stand-in and the
# DSCI.dll/sdsci.dll stand-ins. Source it to get PATH and LD_LIBRARY_PATH for the programs.
set -e
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
packages="openssh-server sudo curl iproute2 iputils-ping unzip gcc libc6-dev openssl ca-certificates"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
bash "$STUBS/device/setup.sh"
bash "$STUBS/cloud/setup.sh"
sh "$STUBS/dsci/build.sh"
bash "$STUBS/cloud/start.sh" >/dev/null
bash "$STUBS/device/start.sh" >/dev/null
# a second device, a gateway for the plan jobs of ConfigurationAPITest: [::1]:8444, its own REST password
DEVICE_HTTPS_URLS='https://[::1]:8444' DEVICE_MODEL=AIG-101 DEVICE_SERIAL=AIG101A0001 DEVICE_MAC=02:00:00:10:10:01 \
  DEVICE_MDNS=0 DEVICE_DSCI_PORT=0 DEVICE_SYSTEM_ACCOUNT=0 bash "$STUBS/device/start.sh" gateway >/dev/null
export PATH="$STUBS/bin:$PATH"
export LD_LIBRARY_PATH="$STUBS/dsci/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
set +e
