#!/bin/sh
# Installs what is missing, builds every project and runs all tests.
set -e
cd "$(dirname "$0")/.."
scripts/install.sh
dotnet build Program.sln
scripts/services.sh
dotnet test tests/Tests.csproj --no-build
