#!/usr/bin/env bash
# Builds everything and runs every test: the local servers first, then the .NET tests, then the
# dialog's tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
source tests/servers.sh
dotnet build BucketWatch.sln
dotnet test tests/BucketWatch.Core.Tests --no-build
dotnet test tests/BucketWatch.Svc.Tests --no-build
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/BucketWatch.UI.Tests/bin/Debug/net48/BucketWatch.UI.Tests.dll
