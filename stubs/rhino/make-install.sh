#!/usr/bin/env bash
# Stand-in for a Rhino install: Rhino itself, a CAD system, is not rebuilt. Makes <folder>,
# puts the Yak stand-in at <folder>/System/Yak.exe and registers <folder> as the InstallPath of
# Rhino <version> under HKCU, written through the reg stand-in's import.
# Usage: stubs/rhino/make-install.sh <version> <folder>   (after the build)
set -eu
stubs=$(cd "$(dirname "$0")/.." && pwd)
version=$1
folder=$(realpath -m "$2")
mkdir -p "$folder/System"
cp "$stubs/yak/bin/Debug/net48/Yak.exe" "$folder/System/Yak.exe"
reg=$(mktemp --suffix=.reg)
printf 'Windows Registry Editor Version 5.00\n\n[HKEY_CURRENT_USER\\Software\\McNeel\\Rhinoceros\\%s.0\\Install]\n"InstallPath"="%s"\n' \
    "$version" "${folder//\\/\\\\}" > "$reg"
mono "$stubs/reg/bin/Debug/net48/reg.exe" import "$reg"
rm -f "$reg"
