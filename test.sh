#!/usr/bin/env bash
# Builds everything (the program, its Windows build and the stand-ins under stubs/) and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src
dotnet publish src -c Release -r win-x64 --self-contained -o artifacts/win-x64
dotnet publish stubs/DesktopStandIns -c Release -r win-x64 --self-contained -o artifacts/stubs
dotnet test tests/BellerelDesktop.Tests --logger "console;verbosity=normal"
