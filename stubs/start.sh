#!/usr/bin/env bash
# Starts the bridge on this machine: builds it, puts the encoder and ngrok stand-ins beside it,
# starts the hotel management server stand-in (stubs/hms) and runs the bridge from its output
# folder in Development, so that it registers its tunnel at that stand-in.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
out="$root/src/bin/Debug/net10.0"
dotnet build "$root/src" -v q -nologo
bash "$root/stubs/install.sh" "$out"
python3 "$root/stubs/hms" &
hms=$!
trap 'kill $hms 2>/dev/null' EXIT
cd "$out"
ASPNETCORE_ENVIRONMENT=Development dotnet UsbEncoderBridgeAPI.dll
