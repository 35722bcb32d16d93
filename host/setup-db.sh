#!/usr/bin/env bash
# Starts the local PostgreSQL cluster and creates the master data database of Web.config's
# connection string "Database" (role and database seeappinterface/seeapp), with the table of
# stubs/MasterData/schema.sql. Run as root; safe to run again.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_ctlcluster "$ver" main start 2>/dev/null || pg_ctlcluster "$ver" main status >/dev/null
psql_() { su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $*"; }
[ "$(psql_ "-c \"SELECT 1 FROM pg_roles WHERE rolname='seeapp'\"")" = 1 ] || psql_ "-c \"CREATE ROLE seeapp LOGIN PASSWORD 'seeapp'\""
[ "$(psql_ "-c \"SELECT 1 FROM pg_database WHERE datname='seeappinterface'\"")" = 1 ] || psql_ "-c \"CREATE DATABASE seeappinterface OWNER seeapp\""
PGPASSWORD=seeapp psql -v ON_ERROR_STOP=1 -q -h localhost -U seeapp -d seeappinterface -f "$here/../stubs/MasterData/schema.sql"
