#!/usr/bin/env bash
# Starts the backend stand-in, then the app in HeadlessHost (the console screen and touch stand-in):
# it prints the screen and reads commands (type NAME TEXT, tap NAME, answer TEXT, wait MS, quit).
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
source scripts/hlsjs.sh
dotnet build stubs/HeadlessHost -c Release -nologo -v q >/dev/null
source scripts/backend.sh
dotnet stubs/HeadlessHost/bin/Release/net10.0/HeadlessHost.dll
