#!/bin/sh
# Starts the launcher here as a player would: the built programs and the stand-in game
# (ACRMP.exe) in a play folder, the stand-in download server on 127.0.0.1:8642 serving a copy of
# stubs/downloads beside it, and Xvfb on :99 when no DISPLAY is set. Ctrl-C ends it all.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
play=${PLAY_DIR:-/tmp/animus-play}
mkdir -p "$play" "$play.downloads"
cp -r "$root"/bin/. "$root"/stubs/ACRMP.exe "$play"/
cp -rn "$root"/stubs/downloads/. "$play.downloads"/
mkdir -p "$play.downloads/animus-launcher/files"
cp -n "$root"/bin/AnimusLauncher.exe "$play.downloads/animus-launcher/files/"
[ -f "$play/AnimusLauncher.ini" ] || printf '[Settings]\nSkipInitWindow=false\nBypassVPN=true\n' > "$play/AnimusLauncher.ini"
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:99
    Xvfb :99 -screen 0 1024x768x24 &
fi
python3 "$root/stubs/download_server.py" "$play.downloads" 8642 &
export ANIMUS_DOWNLOADS=http://127.0.0.1:8642/
sleep 1
mono "$play/AnimusLauncher.exe"
wait
