#!/usr/bin/env bash
# Installs what is missing, builds the program, the stand-ins and the tests, and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libmono-system-net-http4.0-cil libgdiplus xvfb xauth; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${need[@]}"
fi
for p in src/Mobile.csproj stubs/EventBus/EventBus.csproj stubs/Hoppie/Hoppie.csproj stubs/GeoVR/GeoVR.Client/GeoVR.Client.csproj tests/Mobile.Tests.csproj; do
  dotnet build -nologo -v q "$p"
done
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Mobile.Tests.dll -noshadow
