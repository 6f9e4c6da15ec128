#!/usr/bin/env bash
# Starts LoLPing on this machine. stubs/settings.cfg is the game servers' stand-in (every region on
# loopback addresses); without a DISPLAY, Xvfb is the screen and trayer the stand-in for the Windows
# notification area, where the tray icon and its right-click menu live.
set -e
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo
out=src/bin/Debug/net48
cp stubs/settings.cfg "$out/Settings/settings.cfg"
if [ -z "$DISPLAY" ]; then
	export DISPLAY=:99
	Xvfb :99 -screen 0 1024x768x24 & sleep 1
	trayer --edge bottom --align right & sleep 1
fi
cd "$out" && MONO_IOMAP=all exec mono LoLPing.exe
