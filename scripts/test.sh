#!/usr/bin/env bash
# Builds everything and runs all tests, on an X display of its own (SourceEnumerator needs one).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
# The monitor test expects this screen size.
xvfb-run -a -s "-screen 0 1280x720x24" dotnet test Catalog.slnx "$@"
