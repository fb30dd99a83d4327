#!/usr/bin/env bash
# Stand-in LAN for NasInfoFinder (needs root). Two network namespaces of this project's own, joined
# by a veth pair: lan-pc holds the computer that runs NasInfoFinder, at 10.97.0.1/24 and nothing
# else, and lan-nas holds the stand-in NAS devices (stubs/NasDevice) at the addresses given to up.
#   stubs/lan.sh up ADDRESS...   device addresses of 10.97.0.0/24
#   stubs/lan.sh down
set -eu

down() {
    for ns in lan-pc lan-nas; do
        ip netns pids "$ns" 2>/dev/null | xargs -r kill -9
        ip netns delete "$ns" 2>/dev/null || true
    done
}

case "${1:-}" in
    up)
        shift
        down
        ip netns add lan-pc
        ip netns add lan-nas
        ip link add veth-pc netns lan-pc type veth peer name veth-nas netns lan-nas
        ip -n lan-pc address add 10.97.0.1/24 dev veth-pc
        for address in "$@"; do
            ip -n lan-nas address add "$address/24" dev veth-nas
        done
        for ns in lan-pc lan-nas; do
            ip -n "$ns" link set lo up
        done
        ip -n lan-pc link set veth-pc up
        ip -n lan-nas link set veth-nas up
        ;;
    down)
        down
        ;;
    *)
        echo "usage: $0 up ADDRESS... | down" >&2
        exit 2
        ;;
esac
