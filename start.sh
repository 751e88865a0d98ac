#!/usr/bin/env sh
# Starts the window with the console command's stand-in: publishes both projects into
# stubs/engine/App (a portable root's App folder), builds the Windows-API stand-ins beside
# ZalbeTia.dll, puts stubs/bin (explorer.exe, cmd.exe) on PATH and starts the window on the
# current display. Arguments go to the window (for instance --self-test --just-built --to FILE).
set -e
here=$(cd "$(dirname "$0")" && pwd)
app="$here/stubs/engine/App"
dotnet publish "$here/ZalbeTia/ZalbeTia.csproj" -c Release -o "$app" --nologo -v quiet >&2
dotnet publish "$here/ZalbeTia.Ps/BriterelPs.csproj" -c Release -o "$app" --nologo -v quiet >&2
[ -f "$here/stubs/win32/build.sh" ] && sh "$here/stubs/win32/build.sh" "$app"
PATH="$here/stubs/bin:$PATH"
export PATH
exec "$app/ZalbeTia" "$@"
