#!/bin/sh
# Builds the Windows-API stand-in libwin32.so (win32.c) into the folder given, else beside this script.
set -e
here=$(dirname "$0")
${CC:-cc} -shared -fPIC -O2 -Wall -Wno-unused-parameter -o "${1:-$here}/libwin32.so" "$here/win32.c" -ldl
