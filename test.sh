#!/usr/bin/env bash
# Builds the module and its tests, then runs them under a 32-bit Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Kronik2Module.Tests.csproj -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
tools/mono32 "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Kronik2Module.Tests.dll "$@"
