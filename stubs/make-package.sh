#!/usr/bin/env bash
# Builds the download host's files in stubs/www/hsqy/: k.exe (the game client's stand-in) packed
# with filler data into hsqy_1.7z, and PackageDownloadInfo.json naming its URL and MD5.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
mkdir -p "$work/autopack/win32" "$here/www/hsqy"
mcs -out:"$work/autopack/win32/k.exe" "$here/k.cs"
head -c 4000000 /dev/urandom > "$work/autopack/filler.dat"
rm -f "$here/www/hsqy/hsqy_1.7z"
(cd "$work" && 7z a -bd -mx=1 "$here/www/hsqy/hsqy_1.7z" autopack >/dev/null)
md5=$(md5sum "$here/www/hsqy/hsqy_1.7z" | cut -d' ' -f1)
printf '{"URL":"http://download.game.example/hsqy/hsqy_1.7z","MD5":"%s","Must":"True"}' "$md5" > "$here/www/hsqy/PackageDownloadInfo.json"
rm -rf "$work"
