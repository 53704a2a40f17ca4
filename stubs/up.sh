#!/usr/bin/env bash
# Brings up every stand-in on the private network (stubs/lan.sh): the company FTP server (stubs/ftp.py
# serving the folder stubs/server.sh lays out), the HMI (stubs/hmi.sh), the terminal (stubs/terminal.py)
# and the printer (stubs/printer.sh).   stubs/up.sh up|down    (LAN, NET as for lan.sh; STATE = work folder)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export LAN=${LAN:-lx} NET=${NET:-10.77.0}
STATE=${STATE:-/tmp/$LAN-stand-ins}
case "${1:-up}" in
up)
    "$here/lan.sh" up >/dev/null
    mkdir -p "$STATE"
    "$here/server.sh" "$STATE/server" >/dev/null
    ip netns exec "$LAN-pc" python3 "$here/ftp.py" "$STATE/server" >"$STATE/ftp.log" 2>&1 &
    echo $! >"$STATE/ftp.pid"
    for i in $(seq 50); do
        ip netns exec "$LAN-pc" bash -c 'echo >/dev/tcp/127.0.0.1/10021' 2>/dev/null && break
        sleep 0.2
    done
    "$here/hmi.sh" up
    ip netns exec "$LAN-term" env NET="$NET" python3 "$here/terminal.py" --dir "$STATE/terminal" >"$STATE/terminal.log" 2>&1 &
    echo $! >"$STATE/terminal.pid"
    ip netns exec "$LAN-pc" "$here/printer.sh" >/dev/null 2>&1 || echo "printer stand-in: not started" >&2
    ;;
down)
    for p in ftp terminal; do
        [ -f "$STATE/$p.pid" ] && kill "$(cat "$STATE/$p.pid")" 2>/dev/null || true
    done
    "$here/hmi.sh" down || true
    "$here/lan.sh" down
    ;;
esac
