#!/bin/sh
# Stands in for the program's console command (media_cli.cmd): the real program is not part of
# this project, so this small working replacement runs system_core/cli.py with Python 3.
exec python3 "$(dirname "$0")/system_core/cli.py" "$@"
