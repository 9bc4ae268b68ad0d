#!/usr/bin/env bash
# Builds the program, the stand-ins in stubs/ and the tests, then runs every test under a
# headless screen (the window tests need one).
set -eu
cd "$(dirname "$0")"
mkdir -p stubs/kernel32/bin
cc -shared -fPIC -o stubs/kernel32/bin/libkernel32.so stubs/kernel32/kernel32.c
dotnet build PridaRio.slnx
# Mono starts reg.exe from PATH and Yak.exe from a Rhino install only with the exec bit.
chmod +x stubs/reg/bin/Debug/net48/reg.exe stubs/yak/bin/Debug/net48/Yak.exe
. stubs/env.sh
xvfb-run -a dotnet test PridaRio.slnx --no-build
