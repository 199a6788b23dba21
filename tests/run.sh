#!/bin/bash
# The one test command: installs and starts the stand-ins (stubs/setup.sh), then builds the
# solution and runs the tests.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
source "$ROOT/stubs/setup.sh"
set -e
dotnet build "$ROOT/Selmeria.sln" -nologo -v q
dotnet test "$ROOT/tests/Selmeria.Tests/Selmeria.Tests.csproj" --no-build -nologo "$@"
