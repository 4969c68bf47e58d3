#!/bin/sh
# Builds everything and runs the tests; installs the Debian packages it needs when they are missing.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-devel xvfb xauth gcc cabextract; do
	dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi
dotnet build tests/Tests.csproj
cd bin
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests.dll -noshadow -xml results.xml
