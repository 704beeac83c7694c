#!/bin/sh
# Builds what is missing, starts what EvveLor talks to (scripts/services.sh), then runs EvveLor in the
# console (-d) from its build folder; arguments are passed on (e.g. -v). Debian 12, as root.
set -e
cd "$(dirname "$0")/.."
[ -f EvveLor/bin/Debug/net10.0/EvveLor.dll ] || dotnet build Program.sln
scripts/services.sh
cd EvveLor/bin/Debug/net10.0
exec dotnet EvveLor.dll -d "$@"
