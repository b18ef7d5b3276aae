#!/usr/bin/env bash
# Starts Quiet Voice here: builds it and runs it under Mono on $DISPLAY with the stand-ins from
# stubs/, starting an Xvfb (and a tray for its icon) when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/QuietVoice.csproj -nologo -v q
out=$PWD/src/bin/Debug/net48
pids=()
trap 'kill ${pids[@]} 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:77
    Xvfb $DISPLAY -screen 0 1280x800x24 & pids+=($!)
    sleep 1
    if command -v trayer >/dev/null; then trayer --edge top --align right --widthtype pixel --width 100 --height 32 & pids+=($!); fi
fi
LD_PRELOAD=$out/libshell32.so mono $out/QuietVoice.exe
