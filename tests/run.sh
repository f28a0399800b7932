#!/usr/bin/env bash
# End-to-end tests: builds the launcher, starts Xvfb and runs each case through the built launcher
# with mono in its own empty HOME, TMPDIR and MONO_REGISTRY_PATH, answering its dialogs with xdotool.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/QuickSupportLauncher.csproj" -nologo -v q -clp:NoSummary || exit 1
launcher=$root/src/bin/Debug/net48/QuickSupportLauncher.exe
stub=$root/stubs/rustdesk/bin/Debug/net48/rustdesk.exe
key=$(cat "$root/stubs/id_ed25519.pub")
work=$(mktemp -d)
pids=() fault= passed=0 failed=0
trap 'kill "${pids[@]}" $(pgrep -f "$work/") $xvfb 2>/dev/null; rm -rf "$work"' EXIT
exec 3>"$work/display"
# -noreset: otherwise the server resets when its last client leaves, and refuses a launcher that connects meanwhile.
Xvfb -displayfd 3 -noreset -screen 0 1024x768x24 >/dev/null 2>&1 &
xvfb=$!
for i in $(seq 50); do [ -s "$work/display" ] && break; sleep 0.1; done
export DISPLAY=:$(cat "$work/display")
unset XDG_CONFIG_HOME XDG_DATA_HOME
printf 'rendezvous_server = "suporte.minhaempresa"\r\n\r\n[options]\r\nnome = "Jo\xc3\xa3o Concei\xc3\xa7\xc3\xa3o"\r\n' > "$work/original"

fresh() {  # a new HOME, TMPDIR and registry for one case
  export HOME=$work/$1/home TMPDIR=$work/$1/tmp MONO_REGISTRY_PATH=$work/$1/reg
  config=$HOME/.config/RustDesk/config/RustDesk2.toml state=$HOME/.local/share/TorveTixQuickSupport
  mkdir -p "$TMPDIR" "$MONO_REGISTRY_PATH" "${config%/*}" "$state"
}
launch() { mono "${1:-$launcher}" >/dev/null 2>&1 & pids+=($!); }
expect() {  # what is expected, then a command that must succeed; skipped after the first fault
  [ -z "$fault" ] && ! "${@:2}" && fault=$1
  return 0
}
window() {  # waits for a visible window of that title and keeps its id in win
  for i in $(seq 150); do
    win=$(xdotool search --onlyvisible --name "^$1\$" 2>/dev/null | head -n 1)
    [ -n "$win" ] && return 0
    sleep 0.2
  done
  return 1
}
answer() { window "$1" && xdotool windowfocus --sync "$win" key "$2"; }
gone() {  # waits until pgrep finds no process for its arguments, zombies included
  for i in $(seq 50); do pgrep "$@" >/dev/null || return 0; sleep 0.2; done
  return 1
}
close_client() { window RustDesk && xdotool mousemove --window "$win" 10 5 click 1 && gone -x rustdesk; }
ended() { gone -f "$launcher"; }
session() {  # OK on the start box, the client closed, Retry, then the end box
  expect "start box" answer QuickSupport Return
  expect "retry box" window "Encerrar atendimento"
  expect "client closed" close_client
  expect "retry" answer "Encerrar atendimento" Return
  expect "end box" window QuickSupport
}
relay_config() { grep -qF "key = '$key'" "$config" && grep -qF "relay-server = 'remote.support-relay.example'" "$config"; }
nothing_written() { [ ! -e "$config" ] && [ ! -e "$state/session-state.txt" ] && [ ! -e "$state/RustDesk2.toml.original" ]; }
report() {
  kill "${pids[@]}" $(pgrep -f "$work/") 2>/dev/null
  gone -x rustdesk
  pids=()
  if [ -z "$fault" ]; then passed=$((passed + 1)); echo "ok: $1"
  else failed=$((failed + 1)); echo "FAIL: $1: $fault"; fi
  fault=
}

fresh existing
cp "$work/original" "$config"
launch
expect "start box" window QuickSupport
expect "relay config" relay_config
expect "marker EXISTING" grep -qx EXISTING "$state/session-state.txt"
session
expect "end box answered" answer QuickSupport Return
expect "launcher ended" ended
expect "original back byte for byte" cmp -s "$work/original" "$config"
expect "no backup or marker" test ! -e "$state/RustDesk2.toml.original" -a ! -e "$state/session-state.txt"
expect "no temp folder" test -z "$(ls -A "$TMPDIR")"
report "session over an existing config"

fresh new
launch
expect "start box" window QuickSupport
expect "relay config" relay_config
session
expect "end box answered" answer QuickSupport Return
expect "config gone" nothing_written
report "session with no config"

fresh cancel
cp "$work/original" "$config"
launch
expect "start box" answer QuickSupport Return
expect "cancel" answer "Encerrar atendimento" Escape
expect "warning" answer "QuickSupport - Aviso" Return
expect "launcher ended" ended
expect "relay config stays" relay_config
expect "backup stays" cmp -s "$work/original" "$state/RustDesk2.toml.original"
expect "marker stays" grep -qx EXISTING "$state/session-state.txt"
expect "client closed" close_client
launch
session
expect "end box answered" answer QuickSupport Return
expect "original back after the next session" cmp -s "$work/original" "$config"
report "cancel while the client is open, then the next run"

fresh refuse
for marker in EXISTING unknown; do
  printf 'relay' > "$config"
  printf '%s' "$marker" > "$state/session-state.txt"
  launch
  expect "warning ($marker)" answer "QuickSupport - Aviso" Return
  expect "launcher ended" ended
  expect "config kept ($marker)" grep -qx relay "$config"
  expect "marker kept ($marker)" grep -qx "$marker" "$state/session-state.txt"
done
report "recovery that refuses"

refused() {  # the given launcher warns (the label says why) and writes nothing
  launch "$1"
  expect "warning ($2)" answer "QuickSupport - Aviso" Return
  expect "nothing written ($2)" nothing_written
}
fresh open
mkdir "$TMPDIR/client" && cp "$stub" "$TMPDIR/client/rustdesk.exe"
mono "$TMPDIR/client/rustdesk.exe" >/dev/null 2>&1 &
expect "client open" window RustDesk
refused "$launcher" "client open"
expect "client closed" close_client
fresh service
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services/rustdesk"
refused "$launcher" "service"
fresh badkey
mkdir -p "$work/bad/src" && cp "$root"/src/QuickSupportLauncher.cs* "$work/bad/src/"
printf "%s'" "$key" > "$work/bad/key"
dotnet build "$work/bad/src/QuickSupportLauncher.csproj" -nologo -v q -clp:NoSummary -p:PublicKeyFile="$work/bad/key" -p:RustDeskExe="$stub" >/dev/null
refused "$work/bad/src/bin/Debug/net48/QuickSupportLauncher.exe" "bad key"
report "refusals before anything is written"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
