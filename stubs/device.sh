#!/usr/bin/env bash
# Stand-in for the device, a host that can't be had here. With socat it makes PORT (such as
# /dev/rfcomm0, the name Linux gives a Bluetooth serial port; run it as root) a link to a
# pseudo-terminal and answers on the other side as the device does: "R" gets "R,REVISION\n\r",
# "B" gets "B,VOLTS\n\r", and every 2 s it sends "IMEAS,N\n\r" with N counting up.
# Usage: stubs/device.sh PORT REVISION VOLTS; it runs until it is killed.
set -u
port=$1 revision=$2 volts=$3
dir=$(mktemp -d)
monitor=
# ignoreeof keeps the link up when the program closes the port and opens it again.
socat PTY,link="$port",raw,echo=0,ignoreeof PTY,link="$dir/device",raw,echo=0 &
link=$!
trap 'kill "$link" "$monitor"; rm -rf "$dir"' EXIT
trap 'exit' INT TERM
while [ ! -e "$dir/device" ]; do sleep 0.1; done
exec 3<>"$dir/device"
n=0
while sleep 2; do n=$((n + 1)); printf 'IMEAS,%d\n\r' "$n" >&3; done &
monitor=$!
# A request is its type byte, its content, then bytes 10 and 13: each line read starts with
# the 13 of the one before.
while IFS= read -r request <&3; do
    case "${request#$'\r'}" in
        R) printf 'R,%s\n\r' "$revision" >&3 ;;
        B) printf 'B,%s\n\r' "$volts" >&3 ;;
    esac
done
