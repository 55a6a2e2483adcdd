#!/usr/bin/env bash
# Builds all three parts and runs the tests under Mono, from a mono-sgen copied beside them.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Gateway.slnx
bin=GatewayWatchdog/tests/GatewayWatchdog.Tests/bin/gateway/watchdog/current/bin
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cp "$(command -v mono-sgen)" "$bin/"
cd "$bin"
MONO_IOMAP=all ./mono-sgen "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" GatewayWatchdog.Tests.dll -noappdomain "$@"
