#!/usr/bin/env bash
# The README's test command: builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PelbeTec.sln
dotnet test PelbeTec.sln --no-build
# The migrator is a net48 program run with Mono: its tests stay out of the sln (no vstest) and run under Mono's xunit console.
dotnet build tests/PelbeTec.Migrator.Tests
mono tests/PelbeTec.Migrator.Tests/bin/Debug/net48/xunit.console.exe tests/PelbeTec.Migrator.Tests/bin/Debug/net48/PelbeTec.Migrator.Tests.dll
