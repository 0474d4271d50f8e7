#!/bin/bash
# Stand-in for the touch-screen PC and the two network switches, reached over SSH (none is here):
# Debian's openssh-server on 127.0.0.1 with its own config, host key and user (cmstub / stub-secret),
# and the forced command host.sh that plays the hosts: port 2222 the touch-screen PC,
# 2223 network switch 1, 2224 network switch 2. Needs root; starts sshd once, later calls do nothing.
set -e
DIR=/tmp/cm-stubs/ssh
USER_NAME=cmstub
PASSWORD=stub-secret
mkdir -p "$DIR" /run/sshd
if [ -f "$DIR/sshd.pid" ] && kill -0 "$(cat "$DIR/sshd.pid")" 2>/dev/null; then
    exit 0
fi
id "$USER_NAME" >/dev/null 2>&1 || useradd -m -d "$DIR/home" -s /bin/sh "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
[ -f "$DIR/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_key"
cp "$(dirname "$0")/host.sh" "$DIR/host.sh"
chmod 755 "$DIR/host.sh"
touch "$DIR/touchmatrix" "$DIR/commands.log" "$DIR/reboots.log"
chown "$USER_NAME" "$DIR/touchmatrix" "$DIR/commands.log" "$DIR/reboots.log"
cat > "$DIR/sshd_config" <<CONF
Port 2222
Port 2223
Port 2224
ListenAddress 127.0.0.1
HostKey $DIR/host_key
PidFile $DIR/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
AllowUsers $USER_NAME
StrictModes no
ForceCommand $DIR/host.sh
CONF
/usr/sbin/sshd -f "$DIR/sshd_config"
echo "ssh stand-in on 127.0.0.1:2222-2224, user $USER_NAME; commands in $DIR/commands.log, reboots in $DIR/reboots.log"
