#!/usr/bin/env bash
# Starts PostgreSQL 15 on localhost:5432 (installing Debian's postgresql when it is missing; run as
# root), sets the postgres user's password and creates the test databases.
set -euo pipefail

if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

if ! pg_lsclusters -h | grep -q '^15 main'; then
    pg_createcluster 15 main
fi
if ! pg_lsclusters -h | grep -q '^15 main .* online'; then
    # A server stopped without shutdown leaves its socket lock; postgres refuses to start while the
    # PID in it is alive, which happens when a fresh machine has handed that PID to another process.
    lock=/var/run/postgresql/.s.PGSQL.5432.lock
    if [ -f "$lock" ] && [ "$(ps -o comm= -p "$(head -n 1 "$lock")")" != postgres ]; then
        rm -f "$lock" /var/run/postgresql/.s.PGSQL.5432
    fi
    pg_ctlcluster 15 main start
fi

for _ in $(seq 1 30); do
    su postgres -c 'pg_isready -q -h localhost' && break
    sleep 1
done

su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
for database in storage_tests storage_tests_created; do
    if [ -z "$(su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$database'\"")" ]; then
        su postgres -c "createdb $database"
    fi
done
