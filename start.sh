#!/usr/bin/env bash
# Starts Quiet Voice here: builds it and the stand-ins from stubs/, starts the stand-in services on
# 127.0.0.1 and runs the program under Mono on $DISPLAY, starting an Xvfb (and a tray for its icon)
# when there is no display. QUIETVOICE_MICROPHONE names the WAV file the microphone plays.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/QuietVoice.csproj -nologo -v q
dotnet build stubs/Services -nologo -v q
out=$PWD/src/bin/Debug/net48
port=${QUIETVOICE_PORT:-8765}
pids=()
trap 'kill ${pids[@]} 2>/dev/null || true' EXIT
dotnet stubs/Services/bin/Debug/net10.0/Services.dll $port & pids+=($!)
export QUIETVOICE_SPEECH_URL=ws://127.0.0.1:$port/api/v3/sauc/bigmodel_nostream
export QUIETVOICE_POLISH_URL=http://127.0.0.1:$port/chat/completions
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:77
    Xvfb $DISPLAY -screen 0 1280x800x24 & pids+=($!)
    sleep 1
    if command -v trayer >/dev/null; then trayer --edge top --align right --widthtype pixel --width 100 --height 32 & pids+=($!); fi
fi
LD_PRELOAD=$out/libshell32.so mono $out/QuietVoice.exe
