#!/usr/bin/env bash
# The README's start command, with no board: builds, links /dev/ttyUSB0 to one
# end of a socat pty pair and the board's stand-in (MbootDevice, flash in
# stubs/flash.bin) to the other, and starts the program with the serial-line
# stand-in (ptymodem.so) preloaded. socat and the stand-in stop with it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build xr_flash_tool.slnx
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
export LD_PRELOAD="$PWD/stubs/ptymodem.so"

link=$(mktemp -d)
socat_pid="" device_pid=""
trap 'kill $device_pid $socat_pid 2>/dev/null; rm -rf "$link"' EXIT
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link="$link/mboot" &
socat_pid=$!
while [ ! -e /dev/ttyUSB0 ] || [ ! -e "$link/mboot" ]; do sleep 0.1; done
mono stubs/MbootDevice/bin/Debug/net48/MbootDevice.exe "$link/mboot" stubs/flash.bin &
device_pid=$!

if [ -n "${DISPLAY:-}" ]; then
    mono src/xr_flash_tool/bin/Debug/net48/xr_flash_tool.exe
else
    xvfb-run -a mono src/xr_flash_tool/bin/Debug/net48/xr_flash_tool.exe
fi
