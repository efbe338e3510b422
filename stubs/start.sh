#!/bin/sh
# Starts the built Lorsatia.exe under Mono with its own arguments (/widget for the widget), from
# this folder, where it finds the powershell.exe stand-in. Mono looks for that by its literal name,
# backslashes and all, so a link under that name points at the stand-in.
cd "$(dirname "$(readlink -f "$0")")"
ln -sf 'WindowsPowerShell/v1.0/powershell.exe' 'WindowsPowerShell\v1.0\powershell.exe'
exec mono ../Lorsatia/bin/Debug/net48/Lorsatia.exe "$@"
