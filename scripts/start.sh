#!/usr/bin/env bash
# Starts PostgreSQL, Redis, the Next stand-in (port 8090) and the API on http://127.0.0.1:8080/.
set -e
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet build alveLix.slnx -nologo -v q
mono stubs/NextService/bin/Debug/net48/NextService.exe 8090 &
trap 'kill $! 2>/dev/null' EXIT
mono stubs/IisHost/bin/IisHost.exe src/alveLix.Api http://127.0.0.1:8080/
