#!/usr/bin/env bash
# Stand-in for the game's update server (not the real one). usage: serve.sh SITE PORT
# Publishes the folder SITE as the real server would: writes SITE/manifest.txt (path<TAB>size<TAB>sha256 for each
# file under SITE/files, an `updater` line for SITE/updater.exe, a -path line for each line of SITE/removed.txt),
# then serves SITE over HTTP on 127.0.0.1:PORT until it is ended.
cd "$1" || exit 1
line() { printf '%s\t%s\t%s\n' "$1" "$(stat -c %s "$2")" "$(sha256sum < "$2" | cut -d' ' -f1)"; }
{
  if [ -d files ]; then
    find files -type f -print0 | sort -z | while IFS= read -r -d '' f; do line "${f#files/}" "$f"; done
  fi
  if [ -f updater.exe ]; then line updater updater.exe; fi
  if [ -f removed.txt ]; then sed 's/^/-/' removed.txt; fi
} > manifest.txt
exec python3 -m http.server "$2" --bind 127.0.0.1
