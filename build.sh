#!/bin/bash
# ./build.sh        builds everything into bin/
# ./build.sh test   also starts the local services and runs the tests under Mono
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests/Tests.csproj -nologo -v q
if [ "$1" = "test" ]; then
    stubs/services.sh
    runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)
    mono "$runner/xunit.console.exe" bin/Tests.dll -noshadow -parallel none
fi
