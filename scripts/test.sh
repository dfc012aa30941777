#!/usr/bin/env bash
# Builds the app (Release: XamlC checks the XAML), starts the backend stand-in, runs the tests, stops it.
# Extra arguments go to `dotnet test` (e.g. --filter SignInTests). ARTIFACTS=<dir> builds outside the
# tree and BACKEND_PORT=<port> moves the stand-in, so that several runs can go side by side.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
source scripts/hlsjs.sh
ART=()
[ -n "${ARTIFACTS:-}" ] && ART=(--artifacts-path "$ARTIFACTS")
dotnet build tests/WelriNix.Maui.Student.Tests -c Release -nologo -v q "${ART[@]}"
source scripts/backend.sh
dotnet test tests/WelriNix.Maui.Student.Tests -c Release --no-build "${ART[@]}" --logger "console;verbosity=normal" "$@"
