#!/usr/bin/env bash
# The README's test command: builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
log=$(mktemp)
dotnet build PelbeTec.sln
dotnet test PelbeTec.sln --no-build | tee "$log"
# The migrator is a net48 program run with Mono: its tests stay out of the sln (no vstest) and run under Mono's xunit console.
dotnet build tests/PelbeTec.Migrator.Tests
mono tests/PelbeTec.Migrator.Tests/bin/Debug/net48/xunit.console.exe tests/PelbeTec.Migrator.Tests/bin/Debug/net48/PelbeTec.Migrator.Tests.dll | tee -a "$log"
# One closing line for all runners together.
awk '/Failed: +[0-9]+, Passed: +[0-9]+/ { gsub(",", ""); f += $4; p += $6 }
     /Total: [0-9]+, Errors:/ { gsub(",", ""); p += $3 - $7 - $9; f += $5 + $7 }
     END { printf "tests: %d passed, %d failed\n", p, f }' "$log"
rm -f "$log"
