#!/bin/bash
# Starts the server stand-in, then the client under mono (build first: bash test.sh).
# The device's install step is played here: the registry value InstallDir (in a Mono registry
# kept beside the exe) points at the device folder that the build laid out with the initial store.
set -e
cd "$(dirname "$0")"
BIN="$PWD/Welreto/bin/Debug/net48"
export MONO_IOMAP=all
# The device's fonts that Debian lacks are aliased to a packaged condensed font.
export FONTCONFIG_FILE="$PWD/fonts.conf"
export MONO_REGISTRY_PATH="$BIN/device/registry"
export WELRETO_DEVICE_ROOT="$BIN/device"
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\Software\Apps\Welreto\", \"InstallDir\", \"$BIN/device\");" >/dev/null
mono stubs/server/bin/Debug/net48/WelretoServer.exe "${PORT:-18080}" &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
sleep 1
# The self-upgrade's upgrader and the client it starts again share the client's output: reading it
# to its end ("| cat") waits for them all.
if [ -z "$DISPLAY" ]; then
	# The device's shell activates the program's window: matchbox, a window manager for small
	# screens, plays it on the virtual screen.
	xvfb-run -a -s "-screen 0 240x320x24" bash -c 'matchbox-window-manager -use_titlebar no & mono "$@" | cat' - "$BIN/Welreto.exe" "$@"
else
	mono "$BIN/Welreto.exe" "$@" | cat
fi
