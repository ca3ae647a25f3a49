#!/usr/bin/env bash
# Builds everything and runs all the tests: the service's and Core's on .NET, the window's under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PrinterPier.sln -v q -nologo
dotnet test tests/PrinterPier.Tests --no-build -v q -nologo
# The window's tests open real WinForms controls: Mono under Xvfb, in the runner's own domain (unloading a WinForms domain can hang).
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/PrinterPier.UI.Tests/bin/Debug/net48/PrinterPier.UI.Tests.dll -noappdomain
