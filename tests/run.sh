#!/usr/bin/env bash
# The README's test command: builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PelbeTec.sln
dotnet test PelbeTec.sln --no-build
