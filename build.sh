#!/bin/bash
# ./build.sh        builds everything into bin/
# ./build.sh test   also starts the local services and runs the tests under Mono
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests/Tests.csproj -nologo -v q
if [ "$1" = "test" ]; then
    stubs/services.sh
    packages=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')
    out=$(mktemp)
    set +e
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Tests.dll -noshadow -parallel none | tee "$out"
    rc=${PIPESTATUS[0]}
    set -e
    awk '/Total:/ { gsub(",", ""); print "tests: " $3-$5-$7-$9 " passed, " $5+$7 " failed, " $9 " skipped" }' "$out"
    rm -f "$out"
    exit $rc
fi
