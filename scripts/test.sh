#!/usr/bin/env bash
# Builds the app (Release: XamlC checks the XAML), starts the backend stand-in, runs the tests, stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/WelriNix.Maui.Student.Tests -c Release -nologo -v q
source scripts/backend.sh
dotnet test tests/WelriNix.Maui.Student.Tests -c Release --no-build --logger "console;verbosity=normal"
