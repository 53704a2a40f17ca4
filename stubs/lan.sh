#!/usr/bin/env bash
# Stand-in for the factory LAN: three network namespaces -- the manager PC, one HMI (Raspberry Pi)
# and one terminal (Android COMBI monitor) -- joined by veth links to a bridge inside the PC's
# namespace, on a private subnet that exists only between them. The program, its tests and the
# other stand-ins run only in here (ip netns exec "$LAN-pc" ...).
#   stubs/lan.sh up|down        LAN=name prefix (default lx), NET=first three octets (default 10.77.0)
set -eu
LAN=${LAN:-lx}
NET=${NET:-10.77.0}
PC=$LAN-pc; HMI=$LAN-hmi; TERM_NS=$LAN-term
case "${1:-}" in
up)
    ip netns list | grep -qw "$PC" && exit 0
    for ns in "$PC" "$HMI" "$TERM_NS"; do
        ip netns add "$ns"
        ip -n "$ns" link set lo up
    done
    ip -n "$PC" link add br0 type bridge
    ip -n "$PC" addr add "$NET.1/24" dev br0
    ip -n "$PC" link set br0 up
    n=2
    for ns in "$HMI" "$TERM_NS"; do
        ip link add "$LAN-v$n" type veth peer name "$LAN-p$n"
        ip link set "$LAN-v$n" netns "$ns"
        ip link set "$LAN-p$n" netns "$PC"
        ip -n "$ns" link set "$LAN-v$n" name eth0
        ip -n "$ns" addr add "$NET.$n/24" dev eth0
        ip -n "$ns" link set eth0 up
        ip -n "$ns" route add 224.0.0.0/4 dev eth0
        ip -n "$PC" link set "$LAN-p$n" master br0 up
        n=$((n + 1))
    done
    ip -n "$PC" route add 224.0.0.0/4 dev br0
    echo "$PC $NET.1   $HMI $NET.2   $TERM_NS $NET.3"
    ;;
down)
    for ns in "$PC" "$HMI" "$TERM_NS"; do
        ip netns pids "$ns" 2>/dev/null | xargs -r kill 2>/dev/null || true
        ip netns del "$ns" 2>/dev/null || true
    done
    ;;
*) echo "usage: $0 up|down" >&2; exit 2 ;;
esac
