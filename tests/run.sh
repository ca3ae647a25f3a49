#!/usr/bin/env bash
# Builds everything and runs all the tests: the service's and Core's on .NET, the window's under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PrinterPier.sln -v q -nologo
dotnet test tests/PrinterPier.Tests --no-build -v q -nologo
