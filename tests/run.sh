#!/usr/bin/env bash
# Runs the built programs as a user does, each group with HOME set to a fresh temporary folder,
# so that Mono's registry, its protected-data keys and the trial's files are the test's own.
unset XDG_DATA_HOME XDG_CONFIG_HOME MONO_REGISTRY_PATH
cd "$(dirname "$0")/.." || exit 1
passed=0 failed=0
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

fresh() { HOME=$(mktemp -d -p "$work"); export HOME; }
# run PROGRAM ARGS...: keeps stdout in $out, stderr in $err and the exit code in $code.
run() {
  local program=$1; shift
  out=$(mono "bin/$program.exe" "$@" 2>"$work/err"); code=$?; err=$(<"$work/err")
}
# ok CODE TEXT...: the last run ended with CODE, and every TEXT stands on its stdout.
ok() {
  local wanted=$1 text; shift
  [ "$code" = "$wanted" ] || return 1
  for text in "$@"; do [[ $out == *"$text"* ]] || return 1; done
}
# refused TEXT: the last run ended with exit 1, nothing on stdout and TEXT on stderr.
refused() { [ "$code" = 1 ] && [ -z "$out" ] && [[ $err == *"$1"* ]]; }
check() {
  local name=$1; shift
  if "$@"; then passed=$((passed + 1))
  else failed=$((failed + 1)); echo "FAIL: $name (exit $code) stdout: $out stderr: $err"; fi
}

# DisplayProbe, through the user32 stand-in.
fresh
device='\\\\.\\DISPLAY'
display='{"name":"%s%s","target":"Monitor %s","width":%s,"height":%s,"x":%s,"y":0,"modeWidth":%s,"modeHeight":%s,"id":"0:1:%s"}'
items="[$(printf "$display" "$device" 1 1 1920 1080 0 1920 1080 0),$(printf "$display" "$device" 2 2 1080 1920 1920 1080 1920 1)]"
USER32_DISPLAYS="1920x1080+0+0 1080x1920+1920+0@90" run DisplayProbe 66 left,100,100 right,2500,1800 outside,-5,10
check "displays: two displays, the second rotated, with the window's and the points' displays" ok 0 \
  "{\"items\":$items,\"active\":\"${device}1\",\"screens\":{\"left\":\"${device}1\",\"right\":\"${device}2\",\"outside\":\"\"}}"
run DisplayProbe 66 a,x,y
check "displays: a malformed point is refused" refused "format"

# ProjectFileAssociation, through Mono's registry and the shell32 stand-in.
fresh
app=$HOME/Zentimer.exe other=$HOME/other/Zentimer.exe icon=$HOME/zentimer.ico
touch "$app" "$icon"
run ProjectFileAssociation enable "$app" "$icon"
run ProjectFileAssociation status "$app"
check "files: enabled is registered and current" ok 0 '{"registered":true,"current":true,"conflict":false}'
run ProjectFileAssociation status "$other"
check "files: another copy sees it registered, not current" ok 0 '{"registered":true,"current":false,"conflict":false}'
run ProjectFileAssociation disable "$other"
check "files: another copy may not disable it" refused "belongs to another copy"
run ProjectFileAssociation disable "$app"
check "files: disabled" ok 0 '{"registered":false,"current":false,"conflict":false}'
run ProjectFileAssociation enable "$app" "$HOME/missing.ico"
check "files: enable with a missing icon" refused "Keep the app and its icon"
run ProjectFileAssociation open "$app"
check "files: unknown command" refused "Unknown project association command."
run ProjectFileAssociation status
check "files: too few arguments" refused "Missing project association command."
fresh
mkdir -p "$HOME/.mono/registry/CurrentUser/software/classes/.zentimer"
printf '<values>\n<value name=""\ntype="string">Other.Project</value>\n</values>\n' \
  > "$HOME/.mono/registry/CurrentUser/software/classes/.zentimer/values.xml"
run ProjectFileAssociation enable "$app" "$icon"
check "files: another program's association is a conflict" ok 0 '{"registered":true,"current":true,"conflict":true}'

# TrialState, through ProtectedData, Mono's registry and the account identity stand-in.
fresh
trial=$HOME/.local/share/BelvaTec/Zentimer/OfflineTrial30/trial.dat
run TrialState
check "trial: the first run starts 30 days" ok 0 '"status":"active","daysRemaining":30,'
started=${out#*\"startedAt\":}; started=${started%%,*}
run TrialState
check "trial: a second run keeps the start" ok 0 '"status":"active"' "\"startedAt\":$started,"
rm "$trial"
run TrialState
restored() { ok 0 '"status":"active"' "\"startedAt\":$started," && [ -s "$trial" ]; }
check "trial: a deleted trial.dat is restored from the registry copy" restored
echo garbage > "$trial"
rm -r "$HOME/.mono/registry/CurrentUser/software/belvatec"
run TrialState
check "trial: a corrupt record with no registry copy is invalid" ok 0 '"status":"invalid","daysRemaining":0,'
run TrialState --reset
check "trial: an unknown argument" ok 1 '"status":"storage"'
run TrialState --self-test
checks=${out#*\"checks\":[}; checks=${checks%%]*}; quotes=${checks//[^\"]/}
self() { ok 0 '"all":true}' && [ "${#quotes}" = 14 ]; }
check "trial: the self-test passes its seven checks" self

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
