#!/bin/sh
# Runs ScreenHelper under Mono with the stand-ins of stubs/ (see README): builds them, starts
# Xvfb and a tray host when no DISPLAY is set, and passes its arguments on to the program.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/bin/Debug/net48
"$root/stubs/build.sh" "$out"
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:57
  if [ ! -e /tmp/.X11-unix/X57 ]; then
    Xvfb :57 -screen 0 1280x800x24 >/dev/null 2>&1 &
    sleep 1
    trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &
  fi
fi
export LD_LIBRARY_PATH=$root/stubs/build PATH=$root/stubs/bin:$PATH ComSpec=$root/stubs/bin/cmd MONO_IOMAP=all
# Mono has no COM for the Start-menu shortcut: its file is made here, so startup skips it.
app=$HOME/.local/share/Jallalia/ScreenHelper
mkdir -p "$app" && touch "$app/단축키도우미.lnk"
exec mono "$out/ScreenHelper.exe" "$@"
