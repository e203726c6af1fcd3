#!/usr/bin/env bash
# Builds every part into bin/ in one command: the .NET projects, the native licence stand-in,
# and the link bin/sox.exe to Debian's sox.
set -e
cd "$(dirname "$0")"
dotnet build pbxrecord.slnx -nologo -v q "$@"
gcc -shared -fPIC -O2 -o bin/liblicense.so stubs/license/license.c
ln -sf /usr/bin/sox bin/sox.exe
