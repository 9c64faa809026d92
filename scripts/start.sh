#!/usr/bin/env bash
# Builds and starts everything the application needs on this machine, installing what is
# missing: PostgreSQL, the SQL Server stand-in, a local mail receiver, fastcgi-mono-server4
# and nginx. Each part that is already running is left as it is. Then prints the URL.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$(pwd)
RUN=$ROOT/.run
mkdir -p "$RUN"

listening() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
wait_port() { for _ in $(seq 1 120); do listening "$1" && return 0; sleep 1; done; echo "port $1 did not open" >&2; return 1; }

if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null \
   || ! compgen -G '/usr/lib/postgresql/*/bin/postgres' >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light postgresql python3-aiosmtpd >/dev/null
fi

dotnet build -nologo -v q src/TorteVan/TorteVan.csproj
dotnet build -nologo -v q -c Release stubs/SqlServer/SqlServer.csproj

# PostgreSQL: Debian's cluster, with the application's login and database.
CLUSTER=$(pg_lsclusters -h | awk 'NR==1{print $1" "$2}')
if ! listening 5432; then pg_ctlcluster $CLUSTER start && echo "$CLUSTER" >"$RUN/pg.started"; fi
wait_port 5432
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='tortevan'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE tortevan LOGIN PASSWORD 'tortevan'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='tortevan'\"" | grep -q 1 \
  || su postgres -c "psql -qc 'CREATE DATABASE tortevan OWNER tortevan'"

# The SQL Server stand-in creates the schema and sample data on an empty database.
if ! listening 1433; then
  nohup dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll src/TorteVan/App_Data/TorteVan.sql src/TorteVan/App_Data/Sample.sql \
    >"$RUN/sqlserver.log" 2>&1 & echo $! >"$RUN/sqlserver.pid"
  wait_port 1433
fi

# Mail from the lecturer payments is received here and written to .run/mail.log.
if ! listening 2525; then
  nohup /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 >"$RUN/mail.log" 2>&1 & echo $! >"$RUN/mail.pid"
  wait_port 2525
fi

if ! listening 9000; then
  nohup fastcgi-mono-server4 /applications=/:"$ROOT/src/TorteVan" /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 & echo $! >"$RUN/fastcgi.pid"
  wait_port 9000
fi

if ! listening 8080; then
  sed "s#@ROOT@#$ROOT#g" scripts/nginx.conf >"$RUN/nginx.conf"
  nginx -c "$RUN/nginx.conf"
  wait_port 8080
fi

# The first request compiles the views; wait for the application to answer.
for _ in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/Report/Report/StudentsPaymentReport || true)
  [ "$code" = 200 ] && break
  sleep 2
done
echo "TorteVan is running at http://127.0.0.1:8080/"
