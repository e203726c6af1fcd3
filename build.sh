#!/usr/bin/env bash
# Builds every part into bin/ in one command: the native licence stand-in, the .NET projects
# (tests into tests/out/), and the link bin/sox.exe to Debian's sox.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -o bin/liblicense.so stubs/license/license.c
dotnet build pbxrecord.slnx -nologo -v q "$@"
ln -sf /usr/bin/sox bin/sox.exe
ln -sf /usr/bin/sox tests/out/sox.exe
