#!/bin/bash
# Builds FEZPanel and starts it under Mono from its own folder, beside the stand-in board of
# stubs/board.py on /dev/ttyUSBboard (a USBizi one; BOARD=EMX bash start.sh plays an EMX one).
# Making that link needs root. What this starts is stopped when the program ends.
set -e
cd "$(dirname "$0")"
dotnet build src/FEZPanel.csproj -nologo -v q
gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/board.py /dev/ttyUSBboard "${BOARD:-USBizi}" &
cd src/bin/Debug/net48
LD_PRELOAD=$OLDPWD/stubs/ptyfix.so MONO_IOMAP=all mono FEZPanel.exe "$@"
