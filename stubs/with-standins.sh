#!/usr/bin/env bash
# Runs a command with HOME set to a fresh temp folder (the stand-in for the outside servers is added by its own issue).
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build CYSAREN.sln >/dev/null || exit 1
HOME_DIR="$(mktemp -d)"
HOME="$HOME_DIR" "$@"
rc=$?
rm -rf "$HOME_DIR"
exit $rc
