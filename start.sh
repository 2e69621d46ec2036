#!/usr/bin/env bash
# Starts the program under Wine the way the app starts it, with the stand-ins from stubs/ for
# Explorer's desktop layer and for the app's window. See README.md.
#   ./start.sh [--win10|--win11] [--raised] [--no-shell] [--window "X Y W H [borderless] [clickthrough]"] [-- PROGRAM ARGS]
#   ./start.sh --prepare [--win10|--win11]   only prepares the Wine prefix (used by the tests)
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
windows=10 layout=classic window="100 100 640 480" prepare_only=0
while [ $# -gt 0 ]; do
  case $1 in
    --win10) windows=10 ;;
    --win11) windows=11 ;;
    --raised) layout=raised ;;
    --no-shell) layout= ;;
    --window) window=$2; shift ;;
    --prepare) prepare_only=1 ;;
    --) shift; break ;;
    *) sed -n '2,6p' "$0" >&2; exit 2 ;;
  esac
  shift
done
export WINEPREFIX=${WINEPREFIX:-$root/artifacts/wineprefix} WINEDEBUG=${WINEDEBUG:--all}
out=$root/artifacts

mkdir -p "$WINEPREFIX"
if [ ! -f "$WINEPREFIX/.windows-$windows" ]; then
  # Wine's virtual desktop, or input never reaches the program's low-level hooks.
  # The first start fills the prefix; Wine Mono and Gecko aren't needed, so it doesn't offer them.
  WINEDLLOVERRIDES='mscoree,mshtml=' wine reg add 'HKCU\Software\Wine\Explorer' /v Desktop /d Default /f >/dev/null 2>&1
  wine reg add 'HKCU\Software\Wine\Explorer\Desktops' /v Default /d 1280x800 /f >/dev/null
  if [ "$windows" = 10 ]; then
    wine reg add 'HKCU\Software\Wine' /v Version /d win10 /f >/dev/null
  else
    wine reg delete 'HKCU\Software\Wine' /v Version /f >/dev/null 2>&1 || true
    for value in CurrentVersion=10.0 CurrentBuild=22631 CurrentBuildNumber=22631; do
      wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion' /v "${value%%=*}" /d "${value#*=}" /f >/dev/null
    done
  fi
  wineserver -k || true
  rm -f "$WINEPREFIX"/.windows-*
  touch "$WINEPREFIX/.windows-$windows"
fi
[ "$prepare_only" = 1 ] && exit 0

if [ ! -f "$out/win-x64/BellerelDesktop.exe" ] || [ ! -f "$out/stubs/DesktopStandIns.exe" ]; then
  dotnet publish "$root/src" -c Release -r win-x64 --self-contained -o "$out/win-x64" >&2
  dotnet publish "$root/stubs/DesktopStandIns" -c Release -r win-x64 --self-contained -o "$out/stubs" >&2
fi
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:42
  Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
fi

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ -n "$layout" ]; then
  wine "$out/stubs/DesktopStandIns.exe" shell "$layout" >"$out/shell.log" 2>&1 &
  pids+=($!)
  for _ in $(seq 150); do [ -s "$out/shell.log" ] && break; sleep 0.2; done
fi
# shellcheck disable=SC2086
wine "$out/stubs/DesktopStandIns.exe" window $window >"$out/window.log" 2>&1 &
pids+=($!)
for _ in $(seq 150); do [ -s "$out/window.log" ] && break; sleep 0.2; done
echo "app window: $(head -1 "$out/window.log")  (what it receives: $out/window.log)" >&2
wine "$out/win-x64/BellerelDesktop.exe" "$@"
