#!/usr/bin/env bash
# Builds if needed, then starts Sunscape on the device stand-in (stubs/): the weather stand-in on
# 127.0.0.1, the dialer installed as /Windows/cprog.exe, the device state and http_proxy set. On the
# current DISPLAY, or under xvfb-run at 240x320x24 when there is none, with a window manager.
# `./run.sh test` builds and runs the tests instead, under xvfb-run.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
install -D -m 755 stubs/cprog.exe /Windows/cprog.exe
# Without -noreset, Xvfb may reset while the program's first connection is pending and drop it.
screen=(xvfb-run -a -s "-screen 0 240x320x24 -noreset")
if [ "$1" = test ]; then
    exec "${screen[@]}" dotnet test --no-build -nologo --logger "console;verbosity=normal"
fi
export DEVICE_STATE=${DEVICE_STATE:-$PWD/stubs/device.txt}
port=${WEATHER_PORT:-8765}
python3 stubs/weather.py "$port" &
trap 'kill $!' EXIT
export http_proxy=http://127.0.0.1:$port
[ -n "$DISPLAY" ] && screen=()
# matchbox-window-manager stands in for the device's shell, which shows each window full screen;
# where the display has a window manager already, it leaves.
"${screen[@]}" bash -c 'matchbox-window-manager -use_titlebar no 2>/dev/null & wm=$!
    mono src/bin/Debug/net48/Sunscape.exe; kill $wm 2>/dev/null'
