#!/usr/bin/env bash
# Builds the tests and runs them with xunit's console runner under Mono.
# device.json and the image cache go to a scratch folder, not the user's own.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DalriBex.Catering.Tests.csproj -nologo -v q
export XDG_DATA_HOME=$(mktemp -d)
# Controls need an X display under Mono; without one the tests get a virtual one.
x=()
[ -n "${DISPLAY:-}" ] || x=(xvfb-run -a)
"${x[@]}" mono bin/Debug/net48/xunit.console.exe bin/Debug/net48/DalriBex.Catering.Tests.dll "$@"
