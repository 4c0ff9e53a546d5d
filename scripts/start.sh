#!/usr/bin/env bash
# Starts the worker with what it needs: PostgreSQL, and the API stand-in from stubs/ on loopback,
# which the worker's API base URL is pointed at. Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh

STUB_URL="${STUB_URL:-http://localhost:5090}"
dotnet build Catalog.slnx -v q -nologo
dotnet run --no-build --project stubs/ApiStub -- --urls "$STUB_URL" &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
dotnet run --no-build --project 001_WorkerService -- --Api:BaseUrl="$STUB_URL/mail1/" "$@"
