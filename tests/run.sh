#!/usr/bin/env bash
# Builds the host into a plugin folder whose path holds a space, lays the stand-in backend
# beside it and checks each job through the built host, run as its caller runs it.
set -u
cd "$(dirname "$0")/.."
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
root="$tmp/Doc Lite"
dotnet build src -o "$root/bin/host" -nologo -v q || exit 1
cp -r stubs/backend "$root/"
host() { timeout 10 "$root/bin/host/DocLiteHost"; }
passed=0 failed=0
check() {
  if [ "$2" = "$3" ]; then passed=$((passed + 1)); echo "ok: $1"
  else failed=$((failed + 1)); printf 'FAIL: %s\n  expected: %s\n  got: %s\n' "$1" "$3" "$2"; fi
}

out=$(printf 'Hello\nWorld\n' | host); code=$?
check "two requests, two paragraphs" "$code $out" $'0 <p>Hello</p>\n<p>World</p>'

coproc HOST { host; }
echo First >&"${HOST[1]}"
read -t 10 -r line <&"${HOST[0]}"
check "answer before stdin closes" "$line" "<p>First</p>"
exec {HOST[1]}>&-
wait "$HOST_PID"
check "closing stdin ends the script" "$?" 0

err=$(printf '\n' | host 2>&1 >/dev/null); code=$?
check "empty request relays the error and exit code" "$code $err" "1 [sidecar] empty request"

mv "$root/backend/vendor" "$tmp/vendor"
out=$(echo Hi | PATH="$tmp/vendor/node:$PATH" host); code=$?
check "node.exe on PATH without the bundled runtime" "$code $out" "0 <p>Hi</p>"
err=$(echo Hi | host 2>&1); code=$?
check "no runtime exits 127" "$code ${err%%: *}" "127 [doclite] cannot start converter runtime"

rm "$root/backend/sidecar.cjs"
err=$(host 2>&1 </dev/null); code=$?
check "missing script exits 2" "$code $err" "2 [doclite] sidecar script not found: $root/backend/sidecar.cjs"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
