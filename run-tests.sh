#!/usr/bin/env bash
# Builds everything (Core, UI, tests, stubs), starts the stand-ins in stubs/ for the tests that need
# them, runs all tests and stops the stand-ins again.
set -euo pipefail
cd "$(dirname "$0")"
port="${FENLAVIK_STUB_PORT:-5199}"

dotnet build FenlaVik.sln

reviews=$(mktemp -d)
dotnet stubs/bin/Debug/net10.0/FenlaVik.Stubs.dll --urls "http://127.0.0.1:$port" --Reviews:Path="$reviews/reviews.jsonl" --Logging:LogLevel:Default=Warning &
stubs=$!
trap 'kill $stubs 2>/dev/null || true; rm -rf "$reviews"' EXIT
for _ in $(seq 100); do
  (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.2
done

FENLAVIK_STUB_URL="http://127.0.0.1:$port" dotnet test tests/FenlaVik.Core.Tests --no-build
