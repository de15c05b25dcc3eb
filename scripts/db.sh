#!/usr/bin/env bash
# Ensures a local PostgreSQL is installed and running, creates database $1 (default quantengine)
# with password auth for user postgres/postgres, and applies the schema. With $2 = fresh, drops $1 first.
set -euo pipefail
DB="${1:-quantengine}"
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SCHEMA="$ROOT/001_QuantEngineInfrastructure/src/QuantEngine.Infrastructure/Database/schema.sql"

if ! command -v pg_lsclusters >/dev/null 2>&1 || [ -z "$(pg_lsclusters -h 2>/dev/null)" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq postgresql >/dev/null
fi

read -r VER CLUSTER _ < <(pg_lsclusters -h | head -1)
pg_ctlcluster "$VER" "$CLUSTER" start 2>/dev/null || true
for _ in $(seq 1 30); do
    pg_isready -q -h localhost && break
    sleep 1
done

run_psql() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
run_psql "-c \"ALTER USER postgres PASSWORD 'postgres'\""
if [ "${2:-}" = "fresh" ]; then
    run_psql "-c 'DROP DATABASE IF EXISTS $DB WITH (FORCE)'"
fi
if [ -z "$(su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$DB'\"")" ]; then
    run_psql "-c 'CREATE DATABASE $DB'"
fi
PGPASSWORD=postgres psql -v ON_ERROR_STOP=1 -q -h localhost -U postgres -d "$DB" -f "$SCHEMA"
echo "PostgreSQL ready: database $DB"
