#!/bin/bash
# Stand-in for the device's own system: its accounts over Debian's real openssh-server (password login,
# sudo that asks for the password, TCP forwarding) on 127.0.0.1:22 and [::1]:22, the agent package and
# service that the project checks in the device's root shell, and multicast on loopback for the mDNS
# advertisement. Idempotent; run as root. Settings and defaults: README.md.
set -e
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
USER_NAME="${DEVICE_USER:-selmeria}"
PASSWORD="${DEVICE_PASSWORD:-Device#Pass1}"
NEW_USER="${DEVICE_NEW_USER:-newdevice}"
NEW_PASSWORD="${DEVICE_NEW_PASSWORD:-New#Pass1}"

missing=""
for p in openssh-server sudo curl iproute2 passwd; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# the device account: bash login, member of sudo (Debian's sudoers asks members for their password)
id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USER_NAME"
usermod -aG sudo "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
# a new device's account: its password is expired, so the first SSH login makes it change it (PAM/passwd:
# "You are required to change your password", "Current password", "New password", "Retype new password",
# "password updated successfully"); every run of this script makes it new again
id "$NEW_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$NEW_USER"
usermod -aG sudo "$NEW_USER"
echo "$NEW_USER:$NEW_PASSWORD" | chpasswd
chage -d 0 "$NEW_USER"

# sshd: loopback only, password login, local port forwarding (the tunnel to the device's HTTPS port)
conf=/etc/ssh/sshd_config.d/device-stand-in.conf
new=$(printf '%s\n' "# Stand-in device (stubs/device/setup.sh): SSH into the device account." \
  "ListenAddress 127.0.0.1" "ListenAddress ::1" "PasswordAuthentication yes" "AllowTcpForwarding yes" "UsePAM yes")
mkdir -p /etc/ssh/sshd_config.d /run/sshd
grep -q '^Include /etc/ssh/sshd_config.d/\*.conf' /etc/ssh/sshd_config || sed -i '1i Include /etc/ssh/sshd_config.d/*.conf' /etc/ssh/sshd_config
changed=0
if [ "$(cat "$conf" 2>/dev/null)" != "$new" ]; then echo "$new" > "$conf"; changed=1; fi
ssh-keygen -A >/dev/null
/usr/sbin/sshd -t
pid=$(cat /run/sshd.pid 2>/dev/null || true)
if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then
  [ "$changed" = 1 ] && kill -HUP "$pid"
else
  /usr/sbin/sshd
fi

# the agent package that the project looks for with dpkg-query (an empty package: the agent is the
# device program of this folder)
if [ "$(dpkg-query -W -f='${Status} ${Version}' selmeria-swift-agent 2>/dev/null)" != "install ok installed 1.2.0" ]; then
  pkg=$(mktemp -d)
  mkdir -p "$pkg/DEBIAN" "$pkg/usr/share/doc/selmeria-swift-agent"
  printf '%s\n' "Package: selmeria-swift-agent" "Version: 1.2.0" "Architecture: all" "Maintainer: stand-in <root@localhost>" \
    "Description: stand-in for the device's agent package" " The agent is the device stand-in program (stubs/device)." > "$pkg/DEBIAN/control"
  echo "The agent service is the device stand-in program: $DIR (start.sh, stop.sh)." > "$pkg/usr/share/doc/selmeria-swift-agent/README"
  dpkg-deb --root-owner-group --build "$pkg" "$pkg.deb" >/dev/null
  dpkg -i "$pkg.deb" >/dev/null
  rm -rf "$pkg" "$pkg.deb"
fi
# its service: with a running systemd a unit; without one (containers) the systemctl stand-in of this folder
if [ -d /run/systemd/system ]; then
  printf '%s\n' "[Unit]" "Description=Device stand-in program (the agent)" "[Service]" "Type=forking" "PIDFile=$DIR/device.pid" \
    "ExecStart=/bin/bash $DIR/start.sh" "ExecStop=/bin/bash $DIR/stop.sh" "ExecReload=/bin/kill -HUP \$MAINPID" \
    > /etc/systemd/system/selmeria-swift-agent.service
  systemctl daemon-reload
else
  ln -sfn "$DIR/systemctl" /usr/local/sbin/systemctl
fi

# the device's software updater (installs a software pack over SSH): the stand-in of this folder
ln -sfn "$DIR/mx-sw-updater" /usr/local/bin/mx-sw-updater

# mDNS between programs on this machine: loopback must carry multicast; without another multicast
# interface, multicast is routed over loopback too
ip link set lo multicast on 2>/dev/null || true
if ! ip -o link show up | grep -v LOOPBACK | grep -q MULTICAST; then
  ip route replace 224.0.0.0/4 dev lo 2>/dev/null || true
fi
