#!/usr/bin/env bash
# Publishes a project self-contained for Windows and runs it under Wine, with drive D: of the
# Wine prefix mapped to an empty folder as a second fixed volume.
# Usage: ./wine-run.sh PROJECT_FOLDER [ARGS...]; exits with the program's exit code.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
project=${1:?usage: ./wine-run.sh PROJECT_FOLDER [ARGS...]}; shift
name=$(basename "$project")
wine=/usr/lib/wine/wine64
if [ ! -x "$wine" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends wine64
fi
case $(uname -m) in aarch64) rid=win-arm64 ;; *) rid=win-x64 ;; esac
out=$here/.wine-run/$name
dotnet publish "$project" -c Release -r "$rid" --self-contained -o "$out" -nologo -v quiet -clp:ErrorsOnly
# Under Wine the runtime crashes when it frees code emitted at run time (System.Text.Json's
# serializers) while W^X is on, so W^X is turned off.
export WINEPREFIX=$here/.wine-run/prefix WINEDEBUG=-all DOTNET_EnableWriteXorExecute=0
[ -d "$WINEPREFIX/dosdevices" ] || "$wine" wineboot --init 2>/dev/null
rm -rf "$here/.wine-run/d" && mkdir -p "$here/.wine-run/d"
ln -sfn "$here/.wine-run/d" "$WINEPREFIX/dosdevices/d:"
"$wine" "$out/$name.exe" "$@"
