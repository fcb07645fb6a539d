#!/usr/bin/env bash
# Builds ElbeTor, runs under Xvfb each mode that checks itself, prints what each wrote beside the
# executable, and exits non-zero when a result is missing or not a pass.
set -u
cd "$(dirname "$0")"
dotnet build PublisherToPDF.csproj -c Release -nologo -v q || exit 1
out=bin/Release/net48
rm -f "$out"/*.txt "$out"/*.png
passed=0 failed=0
fail() { failed=$((failed + 1)); echo "FAILED: $1"; }

for mode in "--self-test --office-test" --ui-test --notification-test; do
  echo "== ElbeTor.exe $mode"
  # shellcheck disable=SC2086 # the first mode is two flags
  timeout 900 xvfb-run -a mono "$out/ElbeTor.exe" $mode || fail "ElbeTor.exe $mode exited with $?"
done

for file in test-results.txt failed-files-test.txt notification-test-results.txt; do
  echo "== $file"
  sed -e '$a\' "$out/$file" 2>/dev/null || fail "$file is missing"
done

# Each check writes a PASS line; the self-test ends with ALL TESTS PASSED when none failed.
passes() { cat "$out/$1" 2>/dev/null | grep -c '^PASS '; }
passed=$((passed + $(passes test-results.txt) + $(passes failed-files-test.txt) + $(passes notification-test-results.txt)))
grep -qx 'ALL TESTS PASSED' "$out/test-results.txt" 2>/dev/null || fail "the self-test did not pass"
[ "$(passes failed-files-test.txt)" = 1 ] || fail "failed-files parsing"
[ "$(passes notification-test-results.txt)" = 2 ] || fail "the notification test"

echo "== previews"
for preview in ui disabled-checkbox help about updates license update-popup folder-list finish delete; do
  if [ -s "$out/$preview-preview.png" ]; then passed=$((passed + 1)); echo "$preview-preview.png"; else fail "$preview-preview.png is missing"; fi
done

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
