#!/bin/bash
# Stand-in for the update server's DNS names: runs a command with every server name that the
# client's sources (DucWebRequest.cs, DucToolLinks.cs) use mapped to 127.0.0.1, where the
# stand-ins listen. A hosts file is bound over /etc/hosts in a mount namespace of the command's
# own (unshare -m), so the machine's own /etc/hosts is left as it is. Needs root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
sources="$here/../001_ducapiNet/src/DucWebRequest.cs $here/../002_DUC40/src/DucToolLinks.cs"
base=$(sed -n 's/.*const string Base[A-Za-z]*Url = "\([^"]*\)".*/\1/p' $sources)
names=$( {
    grep -ohE 'https?://[A-Za-z0-9.-]+[A-Za-z0-9]' $sources | sed -E 's|https?://||'
    grep -ohE '"[a-z0-9-]+(\.[a-z0-9-]+)+"' $sources | tr -d '"'
    grep -ohE '[/"][a-z0-9]+\.\{0\}' $sources | sed -E "s/^.(.*)\{0\}$/\1$base/"
} | grep "\." | sort -u )
hosts=$(mktemp)
{ cat /etc/hosts; for name in $names; do echo "127.0.0.1 $name"; done; } > "$hosts"
exec unshare -m sh -c 'mount --bind "$0" /etc/hosts && exec "$@"' "$hosts" "$@"
