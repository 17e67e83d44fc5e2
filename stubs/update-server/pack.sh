#!/bin/sh
# Stand-in for the update server. Builds the program with a higher version number, packs it as
# backupbox-server-<version>.zip beside this script and writes backupbox-server.json with the
# package's real SHA-256. Serve this folder with a plain static file server (see README).
# Usage: stubs/update-server/pack.sh [version] [sha256 to write instead, to try a bad package]
set -e
here=$(cd "$(dirname "$0")" && pwd)
ver=${1:-9.0.0}
out=$(mktemp -d)
dotnet build "$here/../../src/BackupBox.Server.csproj" -c Release -p:Version="$ver" -o "$out" >/dev/null
rm -f "$here"/backupbox-server-*.zip
(cd "$out" && python3 -m zipfile -c "$here/backupbox-server-$ver.zip" .)
sha=${2:-$(sha256sum "$here/backupbox-server-$ver.zip" | cut -d' ' -f1)}
printf '{"version":"%s","url":"backupbox-server-%s.zip","sha256":"%s"}\n' "$ver" "$ver" "$sha" > "$here/backupbox-server.json"
rm -rf "$out"
echo "packed v$ver, sha256 $sha"
