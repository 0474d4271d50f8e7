#!/bin/bash
# Starts every stand-in (IoT Hub on mosquitto, displays and ECU, HTTP devices, Yoctopuce hub, SSH host,
# phone) and then the client, configured by stubs/appsettings.json against them. Control-C stops all.
# What the stand-ins are asked is in /tmp/cm-stubs/*.log and /tmp/cm-stubs/ssh/*.log.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=/tmp/cm-stubs
mkdir -p "$RUN"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
bash "$ROOT/stubs/ssh/start.sh"
printf "listener 1883 127.0.0.1\nallow_anonymous true\n" > "$RUN/mosquitto.conf"
mosquitto -c "$RUN/mosquitto.conf" > "$RUN/mosquitto.log" 2>&1 &
python3 -u "$ROOT/stubs/serial_devices.py" --display "1=$RUN/display1" --ecu "$RUN/ecu" > "$RUN/serial.log" 2>&1 &
python3 -u "$ROOT/stubs/devices.py" > "$RUN/devices.log" 2>&1 &
dotnet build "$ROOT/src/IoT-Valleto-Client.csproj" -o "$RUN/app" -v q -nologo
cp "$ROOT/stubs/appsettings.json" "$RUN/app/appsettings.json"
cp "$ROOT/src/log4net.config" "$RUN/app/log4net.config"
cd "$RUN/app"
dotnet IoT-Valleto-Client.dll --AppConfig:ClientUpdate:ExePath="$ROOT/stubs/updater.sh" "$@"
