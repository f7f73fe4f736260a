#!/bin/bash
# Builds FEZPanel and starts it under Mono from its own folder, beside the stand-ins of stubs/: the
# bootloader board of board.py on /dev/ttyUSBboard (a USBizi one; BOARD=EMX bash start.sh plays an
# EMX one; making the link needs root), and the web site of site.py on 127.0.0.1:8780, given to
# the program as its http_proxy. They are stopped when the program ends, and after an update when
# the restarted program ends.
set -e
cd "$(dirname "$0")"
dotnet build src/FEZPanel.csproj -nologo -v q
gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/board.py /dev/ttyUSBboard "${BOARD:-USBizi}" &
python3 stubs/site.py 8780 stubs/site &
cd src/bin/Debug/net48
export LD_PRELOAD=$OLDPWD/stubs/ptyfix.so MONO_IOMAP=all http_proxy=http://127.0.0.1:8780
mono FEZPanel.exe "$@" || true
while pgrep -f "FEZPanel.exe update" >/dev/null; do sleep 1; done
