#!/usr/bin/env bash
# Lays out an installed copy for the current user, as the Windows setup would: the built program
# in "$HOME/.local/share/Programs/evveZo Worlds" (Mono's local application data) and the setup's
# per-user uninstall entry naming that folder, in Mono's registry. Build first (dotnet build src).
# Start the installed copy with the program's folder on MONO_PATH, so that the update helper,
# which runs from a copy in the update cache, finds the program's libraries:
#   MONO_PATH="$HOME/.local/share/Programs/evveZo Worlds" mono "$HOME/.local/share/Programs/evveZo Worlds/evveZo Worlds.exe"
set -euo pipefail
build="$(cd "$(dirname "$0")/.." && pwd)/src/bin/Debug/net48"
target="$HOME/.local/share/Programs/evveZo Worlds"
entry="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/{3d54ba49-9af9-4c50-930c-accf2770df28}_is1"
mkdir -p "$target" "$entry"
cp -r "$build"/. "$target"/
printf '<values>\n<value name="InstallLocation"\ntype="string">%s</value>\n</values>\n' "$target" > "$entry/values.xml"
echo "$target"
