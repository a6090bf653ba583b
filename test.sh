#!/usr/bin/env bash
# Builds every project, starts the stand-in servers (stubs/server.py) and runs the tests through them.
set -euo pipefail
cd "$(dirname "$0")"
port=8642

dotnet build ChatFlow.slnx
python3 stubs/server.py --port $port &
stub=$!
trap 'kill $stub' EXIT
for i in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
  sleep 0.2
done
cert-sync --user stubs/state/ca.crt >/dev/null
# -m:1: one test assembly at a time, as both use the same cache folder
http_proxy=http://127.0.0.1:$port dotnet test ChatFlow.slnx --no-build -m:1
