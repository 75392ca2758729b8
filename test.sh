#!/bin/bash
# Builds both programs and runs the tests; starts Xvfb for the Windows Forms tests when DISPLAY is unset.
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then
    Xvfb :97 -nolisten tcp >/dev/null 2>&1 &
    XVFB_PID=$!
    trap 'kill $XVFB_PID' EXIT
    export DISPLAY=:97
fi
dotnet test tests/Tests.csproj
