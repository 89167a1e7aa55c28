#!/usr/bin/env bash
# Installs what is missing (Mono), builds everything and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dpkg -s mono-devel >/dev/null 2>&1 || { apt-get update && apt-get install -y --no-install-recommends mono-devel; }
gcc -shared -fPIC -o stubs/ptyfix.so stubs/ptyfix.c -ldl
dotnet build tests/Tests.csproj
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
LD_PRELOAD=$PWD/stubs/ptyfix.so mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -parallel none
