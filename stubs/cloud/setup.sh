#!/bin/bash
# Setup of the cloud stand-in (stands in for the outside servers): makes a local CA and a server certificate for
# every host name below, trusts the CA system-wide, makes the update package's installer and points the names at
# 127.0.0.1 in /etc/hosts. Idempotent;
# more host names may be given as arguments (they must also be in cloud.json where a credential names them).
set -e
cd "$(dirname "$0")"
HOSTS=$(echo dlm.devicecloud.example dlm-dev.devicecloud.example dlm-stage.devicecloud.example \
  api.update-prod.example api.update-stage.example repo-api.example repo-api-stage.example repo-api-dev.example \
  repo.prod.example repo.stage.example repo.dev.example www.amazontrust.com \
  iot.us-east-1.amazonaws.com a1b2c3d4e5f6g7.iot.us-east-1.amazonaws.com a1b2c3d4e5f6g7-ats.iot.us-east-1.amazonaws.com \
  quickon-hub.azure-devices.net quickon-dps.azure-devices-provisioning.net global.azure-devices-provisioning.net "$@")
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update -qq && apt-get install -y -qq openssl ca-certificates >/dev/null
fi
mkdir -p certs
if [ ! -f certs/ca.key ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Cloud Stand-in Root CA" \
    -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
  rm -f certs/hosts
fi
if [ "$(cat certs/hosts 2>/dev/null)" != "$HOSTS" ]; then
  SAN=$(printf 'DNS:%s,' $HOSTS)
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "${SAN%,}" > certs/server.ext
  openssl req -newkey rsa:2048 -nodes -subj "/CN=cloud-stand-in" -keyout certs/server.key -out certs/server.csr 2>/dev/null
  openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial -days 825 \
    -extfile certs/server.ext -out certs/server.crt 2>/dev/null
  echo "$HOSTS" > certs/hosts
fi
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/cloud-stand-in.crt; then
  cp certs/ca.crt /usr/local/share/ca-certificates/cloud-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
# The update package (served zipped from files/update-1.1.0): the installer stand-in of stubs/bin with the files of the
# new version (payload/update-1.1.0) appended as a tar.gz.
mkdir -p files/update-1.1.0
{ cat ../bin/installer/AIG-QuickON-setup.exe; tar -C payload/update-1.1.0 -czf - .; } > files/update-1.1.0/AIG-QuickON-1.1.0-setup.exe
{ grep -v ' # cloud-stand-in$' /etc/hosts || true; for h in $HOSTS; do echo "127.0.0.1 $h # cloud-stand-in"; done; } > certs/etc-hosts
cat certs/etc-hosts > /etc/hosts
