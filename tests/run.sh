#!/usr/bin/env bash
# The README's test command: installs what is missing, builds the suite and the host stand-ins,
# and runs all tests (one at a time) against the Windows build under Wine.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=$(for p in wine64 mariadb-server mariadb-client 7zip; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
dotnet publish Backup.sln -c Release -v quiet -nologo
dotnet test tests/Backup.Tests -nologo
