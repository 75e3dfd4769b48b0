#!/usr/bin/env bash
# Builds the service and its tests for net48, then runs the tests under Mono with
# xunit.console.exe from the xunit.runner.console package that the test project restores.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/ClientService.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/ClientService.Tests.dll -noshadow "$@"
