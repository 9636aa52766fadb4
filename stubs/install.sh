#!/usr/bin/env bash
# Puts the stand-ins into a bridge output folder under the names the bridge uses on Windows:
# the encoder library stand-in (proRFL.c) as "Runtime\proRFL.dll", which .NET on Linux loads by
# that literal name from the application's folder, and the ngrok agent stand-in as
# "Runtime\ngrok.exe", which the bridge looks up in its working directory.
# Usage: bash stubs/install.sh OUTPUT_FOLDER
set -e
here="$(cd "$(dirname "$0")" && pwd)"
cc -shared -fPIC -O2 -o "$1/Runtime\\proRFL.dll" "$here/proRFL.c"
cp "$here/ngrok" "$1/Runtime\\ngrok.exe"
chmod +x "$1/Runtime\\ngrok.exe"
