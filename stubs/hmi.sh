#!/usr/bin/env bash
# Stand-in for the HMI (a Raspberry Pi running WCMD), in the namespace "$LAN-hmi" of stubs/lan.sh:
# sshd on port 22 with the account pi (password NM_HMI_PASS, default hmi-stand-in), the WCMD
# stand-in (stubs/hmi/WCMD) under a loop that restarts it, history, product settings and
# WCMD.conf (stubs/hmi/), and the UDP status responder (stubs/hmi/responder.py).
# Its /home/pi is a fresh folder /tmp/$LAN-hmi/home, bind-mounted in one process tree of its own
# (own mount and PID namespace, so pkill/pgrep see only this HMI). Run stubs/lan.sh up first.
#   stubs/hmi.sh up|down        LAN, NET as for stubs/lan.sh
set -eu
LAN=${LAN:-lx}
NET=${NET:-10.77.0}
HMI=$LAN-hmi
ST=/tmp/$LAN-hmi
HERE=$(cd "$(dirname "$0")" && pwd)
case "${1:-}" in
up)
    [ -n "$(ip netns pids "$HMI")" ] && exit 0
    id pi >/dev/null 2>&1 || useradd -M -d /home/pi -s /bin/sh pi
    echo "pi:${NM_HMI_PASS:-hmi-stand-in}" | chpasswd
    ssh-keygen -A >/dev/null
    mkdir -p /run/sshd /home/pi
    rm -rf "$ST"
    mkdir -p "$ST/home/apps/WCMD/database/history"
    cp -r "$HERE/hmi/home/." "$ST/home/"
    cp "$HERE/hmi/WCMD" "$ST/home/apps/WCMD/WCMD"
    # history templates N-XX.txt are the day N days ago
    for f in "$HERE"/hmi/history/*.txt; do
        b=$(basename "$f")
        cp "$f" "$ST/home/apps/WCMD/database/history/$(date -d "${b%%-*} days ago" +%F)-${b#*-}"
    done
    chown -R pi: "$ST/home"
    ip netns exec "$HMI" unshare --pid --fork --mount-proc sh -c '
        mount --bind "$0/home" /home/pi
        /usr/sbin/sshd -D -f /dev/null -o Port=22 -o PidFile="$0/sshd.pid" -o UsePAM=no \
            -o PasswordAuthentication=yes -o PermitRootLogin=no -o "Subsystem sftp internal-sftp" &
        setpriv --reuid=pi --regid=pi --init-groups sh -c "cd /home/pi; while :; do /home/pi/apps/WCMD/WCMD; sleep 1; done" &
        python3 "$1/hmi/responder.py" &
        wait' "$ST" "$HERE" >"$ST/log" 2>&1 </dev/null &
    for i in $(seq 50); do
        ip netns exec "$HMI" ss -ltnu | grep -q ':10026 ' && ip netns exec "$HMI" ss -ltn | grep -q ':22 ' && break
        sleep 0.1
    done
    echo "$HMI $NET.2: ssh pi@$NET.2, state $ST"
    ;;
down)
    for sig in TERM KILL; do
        ip netns pids "$HMI" 2>/dev/null | xargs -r kill -$sig 2>/dev/null || true
        sleep 0.3
    done
    rm -rf "$ST"
    ;;
*) echo "usage: $0 up|down" >&2; exit 2 ;;
esac
