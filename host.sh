#!/usr/bin/env bash
# Starts the example host (examples/Host) under Mono with the given command; builds it first.
set -euo pipefail
cd "$(dirname "$0")"
log=$(mktemp)
dotnet build examples/Host/Host.csproj -c Release -nologo -v quiet > "$log" 2>&1 || { cat "$log" >&2; exit 1; }
rm -f "$log"
exec mono examples/Host/bin/Release/net48/M91Host.exe "$@"
