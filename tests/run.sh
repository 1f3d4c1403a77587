#!/usr/bin/env bash
# Builds the tests and runs them with xunit's console runner under Mono.
# device.json and the image cache go to a scratch folder, not the user's own.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DalriBex.Catering.Tests.csproj -nologo -v q
export XDG_DATA_HOME=$(mktemp -d)
mono bin/Debug/net48/xunit.console.exe bin/Debug/net48/DalriBex.Catering.Tests.dll "$@"
