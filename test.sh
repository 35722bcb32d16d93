#!/usr/bin/env bash
# Builds the solution and runs the tests (xunit on net48 under Mono). The tests start the built
# service themselves; PostgreSQL must be running with the database of host/setup-db.sh.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet test SEEAppInterface.slnx
