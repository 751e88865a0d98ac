#!/usr/bin/env sh
# Builds the Windows-API stand-ins with gcc into OUTDIR (the folder holding ZalbeTia.dll):
# shell32.dll.so, kernel32.dll.so and user32.dll.so, the file names .NET probes first on Linux for
# [DllImport("shell32.dll")] and the others. Usage: build.sh OUTDIR
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:?usage: build.sh OUTDIR}
mkdir -p "$out"
for name in shell32 kernel32 user32; do
    gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -o "$out/$name.dll.so" "$here/$name.c"
done
