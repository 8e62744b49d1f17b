#!/usr/bin/env bash
# Builds the libPELDELINUpdater.dylib stand-in (PELDELINUpdater.c) with gcc and places it beside the program,
# which switches "Check for Updates" to the automatic mode. Usage: build.sh [PROGRAM_DIR]
# (default bin/Debug/net10.0 of the repository). Delete the file there to go back to the manual mode.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/../../bin/Debug/net10.0}"
gcc -shared -fPIC -O2 -Wall -o "$out/libPELDELINUpdater.dylib" "$here/PELDELINUpdater.c"
echo "$out/libPELDELINUpdater.dylib"
