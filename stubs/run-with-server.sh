#!/usr/bin/env bash
# Starts the release server stand-in (stubs/ReleaseServer) and then the launcher through it:
#   RELEASE=2 bash stubs/run-with-server.sh [launcher arguments]
# RELEASE picks the release served (1 by default). The launcher reaches the stand-in through
# https_proxy and trusts its CA through a scratch XDG_CONFIG_HOME; its install folder
# (XDG_DATA_HOME, else ~/.local/share) is left as it is.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src" -nologo -v q
dotnet build "$root/stubs/ReleaseServer" -nologo -v q
scratch=$(mktemp -d)
export XDG_CONFIG_HOME=$scratch/config
mono "$root/stubs/ReleaseServer/bin/Debug/net48/ReleaseServer.exe" --release "${RELEASE:-1}" --state "$scratch/server" >"$scratch/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; cat "$scratch/server.log"; rm -rf "$scratch"' EXIT
until grep -q '^listening' "$scratch/server.log"; do
    kill -0 $server 2>/dev/null || exit 1
    sleep 0.2
done
port=$(sed -n 's/^listening 127\.0\.0\.1://p' "$scratch/server.log")
cert-sync --user "$scratch/server/ca.crt" >/dev/null
https_proxy=http://127.0.0.1:$port mono "$root/src/bin/Debug/net48/PlumGalleriaLauncher.exe" "$@"
