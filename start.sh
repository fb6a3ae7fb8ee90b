#!/bin/bash
# Builds Wavely and starts it with the stand-ins in stubs/ (under xvfb-run when there is no display).
set -e
cd "$(dirname "$0")"
dotnet build src/Wavely.csproj -c Release -v q -nologo
source stubs/env.sh src/bin/Release/net48
export WAVELY_MAGNIFICATION_FILE=${WAVELY_MAGNIFICATION_FILE:-${TMPDIR:-/tmp}/wavely-screen.txt}
if [ -z "$DISPLAY" ]; then run="xvfb-run -a"; fi
$run mono src/bin/Release/net48/Wavely.exe
