#!/bin/bash
# Builds both programs and the winhttp stand-in, and runs the tests; starts Xvfb for the Windows
# Forms tests when DISPLAY is unset.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/winhttp/libwinhttp.so stubs/winhttp/winhttp.c
cp stubs/winhttp/libwinhttp.so stubs/winhttp/libkernel32.so
export LD_LIBRARY_PATH="$PWD/stubs/winhttp${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -z "$DISPLAY" ]; then
    Xvfb :97 -nolisten tcp >/dev/null 2>&1 &
    XVFB_PID=$!
    trap 'kill $XVFB_PID' EXIT
    export DISPLAY=:97
fi
dotnet test tests/Tests.csproj
