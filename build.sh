#!/usr/bin/env bash
# Builds the program, the stand-ins in stubs/ and the tests, then runs every test under a
# headless screen (the window tests need one).
set -eu
cd "$(dirname "$0")"
mkdir -p stubs/kernel32/bin
cc -shared -fPIC -o stubs/kernel32/bin/libkernel32.so stubs/kernel32/kernel32.c
dotnet build PridaRio.slnx
. stubs/env.sh
xvfb-run -a dotnet test PridaRio.slnx --no-build
