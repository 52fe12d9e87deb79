#!/usr/bin/env bash
# The start command: builds, starts the image search stand-in, then the phone shell with http_proxy pointing at it.
# Usage: stubs/start.sh [pictures folder] < commands.txt   (PORT sets the service's port, 5077 by default)
set -e
cd "$(dirname "$0")/.."
port=${PORT:-5077}
for project in ImageSearch PhoneShell; do dotnet build "stubs/$project" -nologo -v q -clp:ErrorsOnly\;NoSummary >&2; done
dotnet stubs/ImageSearch/bin/Debug/net10.0/ImageSearch.dll "$port" "$@" &
server=$!
trap 'kill $server' EXIT
for i in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
http_proxy=http://127.0.0.1:$port dotnet stubs/PhoneShell/bin/Debug/net10.0/PhoneShell.dll
