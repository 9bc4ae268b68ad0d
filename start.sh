#!/usr/bin/env bash
# Starts the cleaner as a user does: no flag opens the window; see README.md for the flags.
here=$(cd "$(dirname "$0")" && pwd)
. "$here/stubs/env.sh"
exec mono "$here/src/bin/Debug/net48/PridaRio.exe" "$@"
