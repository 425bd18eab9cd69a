#!/bin/sh
# Builds the program, the stand-ins and the tests, then runs the tests under Mono (starting Xvfb
# when no DISPLAY is set). Exits non-zero on any failure.
set -e
root=$(cd "$(dirname "$0")/../.." && pwd)
out=$root/tests/ScreenHelper.Tests/bin/Debug/net48
dotnet build -v q -nologo "$root/tests/ScreenHelper.Tests"
"$root/stubs/build.sh" "$out"
cp "$root/src/bin/Debug/net48/ScreenHelper.exe.config" "$out/"
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:58
  Xvfb :58 -screen 0 1280x800x24 >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill $xvfb' EXIT
  sleep 1
fi
export LD_LIBRARY_PATH=$root/stubs/build PATH=$root/stubs/bin:$PATH
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
timeout 600 mono "$runner" "$out/ScreenHelper.Tests.dll" -parallel none
