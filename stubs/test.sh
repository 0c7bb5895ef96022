#!/usr/bin/env bash
# The README's test command: compiles the serial-line stand-in (ptymodem.c),
# then builds everything and runs the tests with it preloaded, under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
LD_PRELOAD="$PWD/stubs/ptymodem.so" xvfb-run -a dotnet test xr_flash_tool.slnx "$@"
