#!/bin/sh
# Forced command of the SSH host stand-in (see start.sh): plays the touch-screen PC on port 2222
# (touchmatrix status|enable|disable, state kept in a file) and network switches 1 and 2 on ports
# 2223 and 2224 (/system reboot, recorded in reboots.log).
DIR=$(dirname "$0")
PORT=$(echo "$SSH_CONNECTION" | cut -d' ' -f4)
echo "$(date '+%F %T') port $PORT: $SSH_ORIGINAL_COMMAND" >> "$DIR/commands.log"
case "$PORT:$SSH_ORIGINAL_COMMAND" in
    "2222:touchmatrix status")
        if [ "$(cat "$DIR/touchmatrix")" = disabled ]; then echo "Device is disabled"; else echo "Driver is running"; fi ;;
    "2222:touchmatrix enable")
        echo enabled > "$DIR/touchmatrix"; echo "1 device(s) enabled" ;;
    "2222:touchmatrix disable")
        echo disabled > "$DIR/touchmatrix"; echo "1 device(s) disabled" ;;
    "2223:/system reboot"|"2224:/system reboot")
        echo "$(date '+%F %T') network switch $((PORT - 2222)) reboot" >> "$DIR/reboots.log"; echo "Rebooting..." ;;
    *)
        echo "unknown command: $SSH_ORIGINAL_COMMAND" >&2; exit 127 ;;
esac
