#!/usr/bin/env bash
# Runs each job of ElementsCaches under Mono with the stand-ins of stubs/, in a fresh HOME, and answers
# its dialogs with xdotool (Return is OK, Escape is Cancel). Needs an X display: xvfb-run -a bash tests/run.sh
cd "$(dirname "$0")/.." || exit 1
dotnet build -nologo -v q && gcc -shared -fPIC -o stubs/libshell32.so stubs/shell32.c || exit 1
exe=$PWD/bin/Debug/net48/ElementsCaches.exe stubs=$PWD/stubs passed=0 failed=0

run() { # run EXE KEY... -- ARGUMENT...: sets rc; the program's stderr is in $HOME/err
  local app=$1 keys=() pid w; shift
  while [ "$1" != -- ]; do keys+=("$1"); shift; done; shift
  PATH=$stubs:$PATH LD_LIBRARY_PATH=$stubs timeout 60 mono "$app" "$@" 2>"$HOME/err" & pid=$!
  for key in "${keys[@]}"; do
    w=$(timeout 30 xdotool search --sync --name '^Veldabex$' | head -1)
    sleep 1; xdotool key --window "$w" "$key" 2>/dev/null
    timeout 30 sh -c "while xdotool getwindowname '$w'; do sleep 0.2; done" >/dev/null 2>&1
  done
  wait $pid; rc=$?
}
keys() { find "$HOME/.mono" -name values.xml 2>/dev/null | wc -l; }
notice() { grep -qx "SHChangeNotify $1" "$HOME/err"; }
install_app() { app=$HOME/.local/share/ElementsCaches/ElementsCaches.exe; run "$exe" Return Return --; }

test_bad_arguments() { run "$exe" -- /show /hide; [ $rc = 2 ]; }
test_install() {
  install_app && [ $rc = 0 ] && cmp -s "$exe" "$app" && notice 0x8000000 && [ $(keys) = 13 ] || return 1
  grep -q "&quot;$app&quot; /uninstall<" "$HOME"/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/elementscaches/values.xml || return 1
  for menu in directory/background/shell desktopbackground/shell directory/shell; do
    verb=$HOME/.mono/registry/CurrentUser/software/classes/$menu/elementscaches
    grep -q 'Afficher les éléments cachés' $verb.1.show/values.xml && grep -q "&quot;$app&quot; /show<" $verb.1.show/command/values.xml &&
      grep -q 'Remasquer les éléments cachés' $verb.2.hide/values.xml && grep -q "&quot;$app&quot; /hide<" $verb.2.hide/command/values.xml || return 1
  done
}
test_install_cancelled() { run "$exe" Escape --; [ $rc = 0 ] && [ $(keys) = 0 ] && [ ! -e "$HOME/.local/share/ElementsCaches" ]; }
test_show_then_hide() {
  run "$exe" Return -- /show; [ "$(cat "$HOME/.shellstate")" = 8001 ] && notice "0x1000 $HOME/Desktop" &&
    run "$exe" Return -- /hide && [ "$(cat "$HOME/.shellstate")" = 0 ]
}
test_show_not_applied() { mkdir "$HOME/.shellstate"; run "$exe" Return -- /show; [ $rc = 1 ] && ! notice "0x1000 $HOME/Desktop"; }
test_uninstall() {
  install_app && run "$app" Escape -- /uninstall && [ $rc = 0 ] && [ $(keys) = 13 ] || return 1
  run "$app" Return Return -- /uninstall; [ $rc = 0 ] && [ $(keys) = 0 ] && notice 0x8000000 &&
    grep -q "^cmd.exe in $HOME/.local/share: .*del /q ElementsCaches.*ElementsCaches.exe" "$HOME/err"
}

for test in $(compgen -A function test_); do
  export HOME=$(mktemp -d)
  if $test; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $test"; fi
  rm -rf "$HOME"
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
