# Sourced by start.sh and build.sh: what the stand-ins in stubs/ need under Mono.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export MONO_IOMAP=all                                          # "\" as a second path separator
export LD_PRELOAD=$stubs/kernel32/bin/libkernel32.so           # kernel32's AttachConsole
export PATH=$stubs/reg/bin/Debug/net48:$PATH                   # reg.exe
