#!/usr/bin/env bash
# Stand-in for a running Rhino: a copy of sleep named Rhino, which Mono's
# Process.GetProcessesByName("Rhino") finds while it runs.
# Usage: stubs/rhino/run-rhino.sh [seconds]   (60 by default)
dir=$(mktemp -d)
cp /bin/sleep "$dir/Rhino"
exec "$dir/Rhino" "${1:-60}"
