#!/bin/bash
# Builds the native stand-in and the solution, runs all tests under mono (xunit.console 2.9.3) and
# ends with the line "N passed, N failed". Installs nothing; exits non-zero on a build error or a
# failed test.
set -eu -o pipefail
cd "$(dirname "$0")"

gcc -shared -fPIC -O2 -o stubs/coredll/libcoredll.so stubs/coredll/coredll.c -lcrypto -lpthread

dotnet build Welreto.sln -nologo -v minimal

runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
# Without a display the tests run on a virtual screen of the device's size, with a window manager
# (matchbox) in the place of the device's shell, which activates the program's window.
x=
if [ -z "${DISPLAY:-}" ]; then
	x="xvfb-run -a -s \"-screen 0 240x320x24\" bash -c 'matchbox-window-manager -use_titlebar no & exec \"\$@\"' -"
fi
# The device's fonts that Debian lacks are aliased to a packaged condensed font.
export FONTCONFIG_FILE="$PWD/fonts.conf"
log=$(mktemp)
devices=$(mktemp -d)
trap 'kill $server 2>/dev/null || true; rm -rf "$log" "$devices" || true' EXIT
# One process a group, as the program runs one platform a process: the screens' tests start the
# whole client, the others its parts. Each process gets its device: as start.sh does, the
# registry's InstallDir points at a device folder of its own, where the store and logs go.
server=
run() {
	local device="$devices/$1"
	shift
	mkdir -p "$device"
	export MONO_REGISTRY_PATH="$device/registry" WELRETO_DEVICE_ROOT="$device"
	csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\Software\Apps\Welreto\", \"InstallDir\", \"$device\");" >/dev/null
	eval MONO_IOMAP=all $x mono "$runner" tests/*/bin/Debug/net48/*.Tests.dll -noshadow "$@" 2>&1 | tee -a "$log" || true
}
screens="Welreto.Tests.UiCoreTests Welreto.Tests.UiMenuTests"
run parts $(for c in $screens; do echo -noclass $c; done)
# The screens reach the network: the server stand-in on the port the shipped store names.
mono stubs/server/bin/Debug/net48/WelretoServer.exe 18080 > "$devices/server.log" 2>&1 &
server=$!
sleep 2
run screens $(for c in $screens; do echo -class $c; done)
kill $server || true

# Summary lines: "   Welreto.Tests  Total: 7, Errors: 0, Failed: 0, Skipped: 0, Time: 0.27s". Each run must
# reach its summary (a run that dies before it counts as failed); mono's exit status after the
# summary is not used, as the window system's teardown under Xvfb can make it non-zero.
summary='^ +[^ ].* Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+'
read -r passed failed < <(grep -E "$summary" "$log" \
	| sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' \
	| awk '{ p += $1 - $3 - $4; f += $2 + $3 } END { print p + 0, f + 0 }')
failed=$((failed + 2 - $(grep -cE "$summary" "$log" || true)))
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
