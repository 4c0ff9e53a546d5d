#!/usr/bin/env bash
# Installs the Debian packages the project needs when they are missing and starts PostgreSQL.
set -euo pipefail

missing=()
for pkg in ffmpeg xvfb x11-xserver-utils sudo postgresql; do
    dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

# Debian's own cluster; DatabaseInitializer creates the catalog user and databases in it.
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
