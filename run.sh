#!/bin/bash
# Builds the client, the library, the stand-ins and the tests (DUC40.slnx), then:
#   ./run.sh test [xunit options]   runs all tests on a new Xvfb, with the server names mapped
#   ./run.sh start [/minimize]      starts the program with the stand-ins (see README.md)
set -e
top=$(cd "$(dirname "$0")" && pwd)
cd "$top"
dotnet build DUC40.slnx -nologo -v q -clp:ErrorsOnly
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"

# The program's settings (Mono's registry) and log live in $DUC_HOME, a new folder unless given.
state=${DUC_HOME:-$(mktemp -d)}
export MONO_IOMAP=all HOME=$state MONO_REGISTRY_PATH=$state/registry PATH="$top/stubs/bin:$PATH"
# As on Windows: the Run key exists, and the default browser is set for http links.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run" "$MONO_REGISTRY_PATH/ClassesRoot/http/shell/open/command"
printf '<values>\n<value name=""\ntype="string">&quot;%s&quot; &quot;%%1&quot;</value>\n</values>\n' "$top/stubs/bin/browser" > "$MONO_REGISTRY_PATH/ClassesRoot/http/shell/open/command/values.xml"

case "$1" in
test)
    shift
    export DUC_HELPER_LOG=$(mktemp)
    exec stubs/with-hosts.sh xvfb-run -a -s "-screen 0 1024x768x24" mono "$runner" tests/bin/Debug/net48/DUC40.Tests.dll -noshadow -noappdomain "$@"
    ;;
start)
    shift
    mono stubs/DucServer/bin/Debug/net48/DucServer.exe > "$state/server.log" 2>&1 &
    trap "kill $!" EXIT
    until grep -qx ready "$state/server.log"; do sleep 0.2; done
    display=()
    [ -n "$DISPLAY" ] || display=(xvfb-run -a -s "-screen 0 1024x768x24")
    stubs/with-hosts.sh "${display[@]}" mono 002_DUC40/bin/Debug/net48/DUC40.exe "$@"
    ;;
*)
    echo "usage: $0 test [xunit options] | start [/minimize]" >&2
    exit 2
    ;;
esac
