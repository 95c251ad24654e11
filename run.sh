#!/bin/bash
# Builds the client, the library, the stand-ins and the tests (DUC40.slnx), then:
#   ./run.sh test [xunit options]   runs all tests on a new Xvfb, with the server names mapped
#   ./run.sh start [/minimize]      starts the program with the stand-ins (see README.md)
set -e
top=$(cd "$(dirname "$0")" && pwd)
cd "$top"
dotnet build DUC40.slnx -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all

case "$1" in
test)
    shift
    runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
    export HOME=$(mktemp -d) DUC_HELPER_LOG=$(mktemp)
    exec stubs/with-hosts.sh xvfb-run -a -s "-screen 0 1024x768x24" mono "$runner" tests/bin/Debug/net48/DUC40.Tests.dll -noshadow "$@"
    ;;
esac
