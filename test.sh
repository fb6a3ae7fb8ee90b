#!/bin/bash
# Builds Wavely and its tests, then runs the tests under Mono and Xvfb with the stand-ins in
# stubs/. The last line is "N passed, N failed"; the exit status is non-zero on any failure.
set -e
cd "$(dirname "$0")"
dotnet build tests/Wavely.Tests.csproj -c Release -v q -nologo
out=tests/bin/Release/net48
source stubs/env.sh "$out"
export XDG_DATA_HOME="$stand_ins/data" WAVELY_NVAPI_STATE="$stand_ins/nvapi.txt" WAVELY_MAGNIFICATION_FILE="$stand_ins/screen.txt"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
xvfb-run -a mono "$runner" "$out/Wavely.Tests.dll" -noshadow -parallel none | tee "$stand_ins/log"
status=${PIPESTATUS[0]}
# xunit's summary line: "Total: N, Errors: N, Failed: N, Skipped: N, ...".
read total errors failed < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$stand_ins/log" | tail -n 1)
echo "$((${total:-0} - ${failed:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
[ "$status" = 0 ] && [ -n "$total" ]
