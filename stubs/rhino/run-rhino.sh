#!/usr/bin/env bash
# Stand-in for a running Rhino: a copy of sleep named Rhino, which Mono's
# Process.GetProcessesByName("Rhino") finds while it runs.
# Usage: stubs/rhino/run-rhino.sh [seconds]   (60 by default)
bin=$(cd "$(dirname "$0")" && pwd)/bin
mkdir -p "$bin"
cp /bin/sleep "$bin/Rhino"
exec "$bin/Rhino" "${1:-60}"
