#!/bin/bash
# Starts the tray program on this machine with its stand-ins: builds, starts Xvfb and
# trayer when no display answers, starts stubs/cloud, makes a run folder with the tray build and an
# exe.config set to CUST with the cloud URLs on this machine, and starts the tray program there (MONO_IOMAP=all,
# the pty library of stubs/pipette preloaded). Arguments go to the tray program (e.g. TRACE).
# Environment: RUN_DIR (run folder, default /tmp/brimerel-run), DISPLAY (default :99), CLOUD_HTTP_PORT (default
# 8090) and CLOUD_MQTT_PORT (default 8883) for stubs/cloud, which is left running when one already answers there.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN_DIR:-/tmp/brimerel-run}
export DISPLAY=${DISPLAY:-:99}

dotnet build "$root/BrimerelE1.slnx" -nologo -v q >/dev/null
build=$root/BrimerelE1TrayApplication/src/bin/Debug

if ! xdotool getdisplaygeometry >/dev/null 2>&1; then
    Xvfb "$DISPLAY" -screen 0 1024x768x24 >/dev/null 2>&1 &
    echo "Xvfb on $DISPLAY: pid $!"
    for i in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.1; done
    trayer --edge top --align left >/dev/null 2>&1 &
    echo "trayer: pid $!"
fi

mkdir -p "$run"
http_port=${CLOUD_HTTP_PORT:-8090}
cloud_url=http://localhost:$http_port
answers() { /usr/bin/python3 -c 'import sys, urllib.request; urllib.request.urlopen(sys.argv[1], timeout=1)' "$1" 2>/dev/null; }
if ! answers "$cloud_url/broker-endpoint"; then
    /usr/bin/python3 "$root/stubs/cloud/cloud.py" serve --http-port "$http_port" --mqtt-port "${CLOUD_MQTT_PORT:-8883}" \
        --dir "$run/cloud-data" 2>"$run/cloud.log" &
    echo "stubs/cloud on $cloud_url: pid $! (log: $run/cloud.log)"
    for i in $(seq 100); do answers "$cloud_url/broker-endpoint" && break; sleep 0.1; done
fi

cp -r "$build"/. "$run"/
config=$run/BrimerelE1TrayApplication.exe.config
set_value() { sed -i "/<setting name=\"$1\"/{n;s#<value>.*</value>#<value>$2</value>#}" "$config"; }
set_value TfcAwsAccount CUST
set_value DeviceConnectCustomUrl "$cloud_url/device-connect"
set_value MqttBrokerCustomUrl "$cloud_url/broker-endpoint"
# Mono saves no change to a user setting whose default the exe.config holds, so Region's default is left to
# the Settings class here.
sed -i '/<userSettings>/,/<\/userSettings>/d' "$config"

cd "$run"
exec env MONO_IOMAP=all LD_PRELOAD="$run/ptyshim.so" mono BrimerelE1TrayApplication.exe "$@"
