#!/usr/bin/env bash
# Builds CursorCat and runs its checks on an Xvfb screen of 1920x1080, each into a folder of its
# own: --self-test, --smoke-test, --render-check, --walk-render-check, and a first run that is
# driven through its settings window. Prints the reports; fails when a check fails or writes
# nothing.
set -u
cd "$(dirname "$0")"
dotnet build CursorCat.csproj -c Release -o out -nologo -v quiet || exit 1
results=$(mktemp -d)
exec 5> "$results/display"
Xvfb -displayfd 5 -screen 0 1920x1080x24 -nolisten tcp -noreset > /dev/null 2>&1 &
xvfb=$!
exec 5>&-
trap 'kill $xvfb 2> /dev/null' EXIT
for attempt in $(seq 100); do [ -s "$results/display" ] && break; sleep 0.1; done
export DISPLAY=":$(cat "$results/display")"

passed=0 failed=0
check() { # name, then the command; the check passes when the command does
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); echo "PASS $name"; else failed=$((failed + 1)); echo "FAIL $name"; fi
}
report() { # a report file must exist, is printed, and must hold the given line
    [ -s "$1" ] && cat "$1" && grep -qx "$2" "$1"
}

self_test() {
    mono out/CursorCat.exe --self-test "$results/self-test/self-test.txt" > /dev/null
    local code=$?
    report "$results/self-test/self-test.txt" "PASS all application self-tests" && [ $code -eq 0 ]
}
smoke_test() {
    timeout 120 mono out/CursorCat.exe --smoke-test "$results/smoke-test" > /dev/null
    local code=$?
    report "$results/smoke-test/smoke-test.txt" "PASS integration smoke test" && [ $code -eq 0 ]
}
render_check() { # the switch and the sheet's path
    mono out/CursorCat.exe "$1" "$2" > /dev/null && [ -s "$2" ] && head -c 8 "$2" | grep -q PNG
}
# The window named $1: its absolute x and y, as xwininfo gives them.
window_at() {
    xwininfo -root -tree | grep -F "\"$1\":" | head -n 1 | sed -E 's/.* \+(-?[0-9]+)\+(-?[0-9]+) *$/\1 \2/'
}
click() { # a window's name; clicks a few pixels inside it
    local at
    at=$(window_at "$1")
    [ -n "$at" ] || return 1
    set -- $at
    xdotool mousemove $(($1 + 6)) $(($2 + 6)) click 1
}
first_run() {
    # A new data folder: the first run writes its settings and opens the settings window; a click
    # on the black coat is saved at once; the window's exit link ends the program with 0.
    local data="$results/first-run/CursorCat"
    XDG_DATA_HOME="$results/first-run" timeout 60 mono out/CursorCat.exe > /dev/null &
    local program=$!
    for attempt in $(seq 100); do [ -n "$(window_at "검은 고양이")" ] && break; sleep 0.1; done
    sleep 1
    click "검은 고양이" && sleep 1
    grep -q "coat=black" "$data/settings.ini" && grep -q "welcomed=true" "$data/settings.ini" \
        && grep -q "sliderSeen=true" "$data/settings.ini" && cat "$data/settings.ini" || { kill $program; return 1; }
    click "고양이 종료하기"
    wait $program
}

check "self-test" self_test
check "smoke test" smoke_test
check "render check" render_check --render-check "$results/render-check/render-check.png"
check "walk render check" render_check --walk-render-check "$results/walk-render-check/walk-render-check.png"
check "first run and settings window" first_run
echo "Results are in $results"
echo "checks: $passed passed, $failed failed"
[ $failed -eq 0 ]
