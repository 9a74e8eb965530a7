#!/usr/bin/env bash
# Starts TasksService on 127.0.0.1:${PORT:-8080}: a throwaway PostgreSQL cluster with the schema,
# the stand-ins' SQL and the demo data, then fastcgi-mono-server4 behind nginx.
# Ctrl-C or `bash start.sh stop` stops what it started. test.sh uses the functions below.
set -euo pipefail

ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
RUN=$ROOT/.run
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9001}
PG_PORT=54329   # the port of the connection string in src/Web.config and the tests' App.config
PG_BIN=/usr/lib/postgresql/15/bin
# PostgreSQL runs as the user postgres, who must reach its folder: .run/pg, or /tmp where he cannot.
PG_DIR=$RUN/pg
if [ "$(id -u)" = 0 ] && ! su postgres -s /bin/bash -c "test -x '$ROOT'" 2>/dev/null; then
    PG_DIR=/tmp/tasksservice-pg
fi
export MONO_IOMAP=all

install_missing() {
    local missing=()
    command -v mono >/dev/null && command -v mcs >/dev/null || missing+=(mono-complete)
    command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
    command -v nginx >/dev/null || missing+=(nginx-light)
    [ -x "$PG_BIN/initdb" ] || missing+=(postgresql)
    command -v curl >/dev/null || missing+=(curl)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

as_postgres() {
    if [ "$(id -u)" = 0 ]; then su postgres -s /bin/bash -c "$*"; else bash -c "$*"; fi
}

psql_file() {
    psql -q -h 127.0.0.1 -p "$PG_PORT" -U tasks -d tasks -v ON_ERROR_STOP=1 -f "$1" >/dev/null
}

# A new cluster each time, with the schema and the vault stand-in's SQL; extra SQL files as arguments.
db_start() {
    db_stop
    rm -rf "$PG_DIR"
    mkdir -p "$RUN" "$PG_DIR"
    [ "$(id -u)" = 0 ] && chown postgres "$PG_DIR" && chmod o+x "$RUN"
    as_postgres "'$PG_BIN/initdb' -D '$PG_DIR/data' -U postgres --auth=trust -E UTF8 >/dev/null"
    as_postgres "'$PG_BIN/pg_ctl' -D '$PG_DIR/data' -l '$PG_DIR/log' -w -o \"-p $PG_PORT -k '$PG_DIR' -c listen_addresses=127.0.0.1\" start >/dev/null"
    psql -q -h 127.0.0.1 -p "$PG_PORT" -U postgres -c "CREATE ROLE tasks LOGIN" -c "CREATE DATABASE tasks OWNER tasks" >/dev/null
    for file in "$ROOT/src/Data/Schema.sql" "$ROOT/stubs/vault.sql" "$@"; do
        psql_file "$file"
    done
}

db_stop() {
    [ -f "$PG_DIR/data/postmaster.pid" ] && as_postgres "'$PG_BIN/pg_ctl' -D '$PG_DIR/data' -m fast stop >/dev/null" || true
}

build() {
    dotnet build "$ROOT/src/TasksService.csproj" -nologo -v q "$@"
}

# Extra fastcgi-mono-server4 applications (",/path/:folder/") as the argument.
host_start() {
    host_stop
    mkdir -p "$RUN/nginx"
    chmod 777 "$RUN/nginx"
    cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/nginx/body;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    proxy_temp_path $RUN/nginx/proxy;
    uwsgi_temp_path $RUN/nginx/uwsgi;
    scgi_temp_path $RUN/nginx/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $ROOT/src;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
    fastcgi-mono-server4 /applications=/:"$ROOT/src/${1:-}" /socket=tcp:127.0.0.1:"$FCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
    echo $! > "$RUN/fastcgi.pid"
    nginx -c "$RUN/nginx.conf" -p "$RUN" -g "daemon on;"
    for _ in $(seq 1 120); do
        curl -sf "http://127.0.0.1:$PORT/TasksService.asmx?wsdl" >/dev/null && return 0
        sleep 1
    done
    echo "the service did not answer; see $RUN/fastcgi.log" >&2
    return 1
}

host_stop() {
    [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null || true
    [ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
    rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
}

stop_all() {
    host_stop
    db_stop
}

main() {
    if [ "${1:-}" = stop ]; then
        stop_all
        return
    fi

    install_missing
    build
    db_start "$ROOT/stubs/demo-data.sql"
    trap 'stop_all; exit 0' INT TERM
    host_start
    cat <<INFO
TasksService: http://127.0.0.1:$PORT/TasksService.asmx (WSDL: ?wsdl), attachments: http://127.0.0.1:$PORT/api/attachments/...
Demo session ids (a user's GUID is his session):
  admin      A0000000-0000-0000-0000-000000000001 (Administrators)
  requester  A0000000-0000-0000-0000-000000000002
  designer   A0000000-0000-0000-0000-000000000003 (Design Approvers)
  inspector  A0000000-0000-0000-0000-000000000004 (Quality Approvers)
Log: src/App_Data/Logs/TasksService.log; events: src/App_Data/events.log. Ctrl-C or 'bash start.sh stop' stops it.
INFO
    while kill -0 "$(cat "$RUN/fastcgi.pid" 2>/dev/null)" 2>/dev/null; do
        sleep 2
    done
}

if [ "${BASH_SOURCE[0]}" = "$0" ]; then
    main "$@"
fi
