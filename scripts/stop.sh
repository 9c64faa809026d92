#!/usr/bin/env bash
# Stops what scripts/start.sh started, by the pids it recorded in .run/.
cd "$(dirname "$0")/.."
[ -f .run/nginx.pid ] && nginx -c "$(pwd)/.run/nginx.conf" -s stop 2>/dev/null
for p in fastcgi mail sqlserver; do
  [ -f .run/$p.pid ] && { kill "$(cat .run/$p.pid)" 2>/dev/null; rm -f .run/$p.pid; }
done
[ -f .run/pg.started ] && { pg_ctlcluster $(cat .run/pg.started) stop; rm -f .run/pg.started; }
true
