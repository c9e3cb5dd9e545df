#!/usr/bin/env bash
# Builds every project of Ace.sln and runs the xunit tests under Mono inside Xvfb.
# Ends with the line "N passed, N failed"; exits non-zero when the build or a test fails.
set -uo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! ldconfig -p | grep -q libgdiplus; then
  SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
  $SUDO apt-get update -qq && DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq mono-complete libgdiplus xvfb xauth >/dev/null || exit 1
fi
dotnet build Ace.sln -nologo -v q -clp:NoSummary || { echo "0 passed, 0 failed (build failed)"; exit 1; }
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
# A home folder of the run's own: the HKCU registry (~/.mono) and ApplicationData (~/.config) that the tests write
# are not shared with another run on this machine.
home=$(mktemp -d)
out=$(mktemp)
HOME=$home timeout 1800 xvfb-run -a mono "$runner" bin/Tests/Tests.dll -noappdomain -parallel none 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
rm -rf "$home"
summary=$(grep -E "Total: [0-9]+" "$out" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
rm -f "$out"
if [ -z "$summary" ]; then echo "0 passed, 0 failed (the runner gave no summary)"; exit 1; fi
echo "$((total - failed - errors - skipped)) passed, $((failed + errors)) failed"
[ "$rc" = 0 ] && [ "$((failed + errors))" = 0 ]
