#!/bin/bash
# Stand-in for the device's own system: its account over Debian's real openssh-server (password login,
# sudo that asks for the password, TCP forwarding) on 127.0.0.1:22 and [::1]:22, and multicast on
# loopback for the mDNS advertisement. Idempotent; run as root.
# Account: DEVICE_USER / DEVICE_PASSWORD, defaults selmeria / Device#Pass1 (the device program's too).
set -e
USER_NAME="${DEVICE_USER:-selmeria}"
PASSWORD="${DEVICE_PASSWORD:-Device#Pass1}"

missing=""
for p in openssh-server sudo curl iproute2; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# the device account: bash login, member of sudo (Debian's sudoers asks members for their password)
id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USER_NAME"
usermod -aG sudo "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd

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

# mDNS between programs on this machine: loopback must carry multicast; without another multicast
# interface, multicast is routed over loopback too
ip link set lo multicast on 2>/dev/null || true
if ! ip -o link show up | grep -v LOOPBACK | grep -q MULTICAST; then
  ip route replace 224.0.0.0/4 dev lo 2>/dev/null || true
fi
