#!/bin/sh
# Builds the stand-ins for DSCI.dll and sdsci.dll (see dsci.c, sdsci.c) as Linux shared objects
# named exactly as the project's [DllImport]s name them, into stubs/dsci/out/.
# Copy out/* next to the program (its output folder) or put out/ on LD_LIBRARY_PATH.
set -e
cd "$(dirname "$0")"
command -v gcc >/dev/null || { apt-get update && apt-get install -y gcc libc6-dev; }
mkdir -p out
CFLAGS="-O2 -Wall -Wextra -fPIC -shared -fvisibility=hidden -pthread"
gcc $CFLAGS -o out/DSCI.dll dsci.c
gcc $CFLAGS -o out/sdsci.dll sdsci.c
