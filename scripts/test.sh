#!/usr/bin/env bash
# Builds, starts what the tests need (scripts/start.sh), runs the tests, and stops what it started.
set -uo pipefail
cd "$(dirname "$0")/.."
was_up=0
curl -s -o /dev/null -m 5 http://127.0.0.1:8080/ && was_up=1
bash scripts/start.sh || { bash scripts/stop.sh; exit 1; }
dotnet test tests/TorteVan.Tests --logger "console;verbosity=normal"
rc=$?
[ $was_up = 1 ] || bash scripts/stop.sh
exit $rc
