#!/usr/bin/env bash
# The README's test command: installs and starts Azurite, builds with the SQLite stand-in for
# SQL Server, runs every test and stops Azurite again.
set -euo pipefail
cd "$(dirname "$0")/.."
npm ci --no-audit --no-fund --silent
set -m
npm run --silent azurite > /dev/null 2>&1 &
azurite=$!
trap 'kill -- -$azurite 2>/dev/null || true' EXIT
for _ in $(seq 1 150); do
  (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null && break
  sleep 0.2
done
SqlServerStandIn=true dotnet test tests/BraviNor.Base.Tests
