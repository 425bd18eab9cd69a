#!/bin/sh
# Builds the stand-ins of stubs/ into stubs/build and puts the loopback-capture stand-in into the
# program folder given, in place of NAudio's.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$root/stubs/build"
gcc -shared -fPIC -O2 -o "$root/stubs/build/libwinapi.so" "$root/stubs/winapi.c"
dotnet build -v q -nologo "$root/stubs/NAudio.Wasapi" >/dev/null
cp "$root/stubs/build/NAudio.Wasapi/NAudio.Wasapi.dll" "$1/"
