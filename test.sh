#!/usr/bin/env bash
# Installs what is missing, starts a throwaway PostgreSQL with the schema and the stand-ins' SQL,
# builds, hosts the service (and, at /slave/, the same build with SlaveMode on) for the tests that
# call it over HTTP, runs the tests and stops what it started. Exits non-zero when a test fails.
set -euo pipefail
source "$(dirname "${BASH_SOURCE[0]}")/start.sh"

install_missing
trap stop_all EXIT
db_start
build
rm -rf "$RUN/slave"
mkdir -p "$RUN/slave"
cp "$ROOT/src/Global.asax" "$ROOT/src/TasksService.asmx" "$RUN/slave/"
ln -s "$ROOT/src/bin" "$RUN/slave/bin"
sed 's/key="SlaveMode" value="false"/key="SlaveMode" value="true"/' "$ROOT/src/Web.config" > "$RUN/slave/Web.config"
host_start ",/slave/:$RUN/slave/"
TASKS_URL="http://127.0.0.1:$PORT" dotnet test "$ROOT/tests/TasksService.Tests/TasksService.Tests.csproj" -nologo
