#!/usr/bin/env bash
# Starts one program of the system under Mono (inside Xvfb when there is no display):
#   ./run.sh AceCheck [-silent ...] | TalsaDex ... | mdde2acewin ... | core ... | Ace ...
# Build first with ./test.sh (or dotnet build Ace.sln).
set -uo pipefail
here=$PWD
cd "$(dirname "$0")"
prog=${1:?usage: ./run.sh AceCheck|TalsaDex|mdde2acewin|core|Ace [arguments]}; shift
case "$prog" in
  AceCheck) exe=bin/AceCheck/AceCheck.exe ;;
  TalsaDex) exe=bin/TalsaDex/TalsaDex.exe ;;
  mdde2acewin|Mdde2AceWin) exe=bin/mdde2acewin/mdde2acewin.exe ;;
  core|LanralinCore) exe=bin/core/core.exe ;;
  Ace) exe=bin/Ace/AceClient.exe ;;
  *) echo "unknown program: $prog" >&2; exit 2 ;;
esac
[ -f "$exe" ] || { echo "$prog is not built yet (no $exe)" >&2; exit 2; }
# TalsaDex works in the folder it is started from: the program's upgrade folder
if [ "$prog" = TalsaDex ]; then exe=$PWD/$exe; cd "$here"; fi
# the core reads its data files (HierMain.ace, FieldChains.ace, ...) from the folder it runs in: its own; its index
# provider reads the stand-in stubs/IndexFeed (Indx Url: 127.0.0.1:17400), started here for the core's run
if [ "$prog" = core ] || [ "$prog" = LanralinCore ]; then
  mono bin/IndexFeed/IndexFeed.exe 17400 >/dev/null 2>&1 & feed=$!
  trap 'kill $feed 2>/dev/null' EXIT
  cd "$(dirname "$exe")"; exe=$(basename "$exe")
fi
if [[ $exe == bin/mdde2acewin/* ]]; then
  # mdde2acewin reads its field maps from the working folder, as when the client starts it in its own folder:
  # it runs there, and the paths it is given (an existing file or folder, -out's file) are made absolute first.
  args=(); prev=
  for a in "$@"; do
    if [[ $a != -* ]] && (cd "$here" && [[ -e $a || $prev == -out ]]); then a=$(cd "$here" && realpath -m -- "$a"); fi
    args+=("$a"); prev=$a
  done
  set -- "${args[@]}"; cd bin/mdde2acewin; exe=mdde2acewin.exe
fi
# the client works in its own folder (ApplicationData, its programs mdde2acewin.exe and ..\core\core.exe); it logs
# in through the dealer, the stand-in stubs/Dealer (127.0.0.1:4080, its CoreHubDns), and reads its messages from the
# messages service, the stand-in stubs/RssServer (127.0.0.1:4090, the core's RssUrl), both started here for its run
if [ "$prog" = Ace ]; then
  mono bin/Dealer/Dealer.exe 4080 >/dev/null 2>&1 & feed=$!
  mono bin/RssServer/RssServer.exe 4090 >/dev/null 2>&1 & rss=$!
  trap 'kill $feed $rss 2>/dev/null' EXIT
  sleep 1; cd bin/Ace; exe=AceClient.exe
fi
export MONO_IOMAP=all
if [ -n "${feed:-}" ]; then
  if [ -n "${DISPLAY:-}" ]; then mono "$exe" "$@"; else xvfb-run -a mono "$exe" "$@"; fi
  exit $?
fi
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; else exec xvfb-run -a mono "$exe" "$@"; fi
