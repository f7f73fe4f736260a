#!/bin/bash
# Builds FEZPanel and starts it under Mono from its own folder.
set -e
cd "$(dirname "$0")"
dotnet build src/FEZPanel.csproj -nologo -v q
cd src/bin/Debug/net48
MONO_IOMAP=all mono FEZPanel.exe "$@"
