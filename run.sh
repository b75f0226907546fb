#!/usr/bin/env bash
# ./run.sh start: build, start PostgreSQL, the SQL Server stand-in and the host, serve until stopped.
# ./run.sh test: the same, then the tests; stops what it started and fails when a test fails.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
APP=$ROOT/ImageWebApp
RUN=/tmp/imagewebapp
PIDS=()
PG_STARTED=

stop() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    if [ -n "$PG_STARTED" ]; then pg_ctlcluster 15 main stop || true; fi
}
trap stop EXIT

up() {
    dotnet build "$APP/ImageWebApp.csproj" -nologo -v q
    dotnet build stubs/SqlServer/SqlServerStub.csproj -nologo -v q
    mkdir -p "$APP/Images" "$RUN/tmp"
    chmod 777 "$RUN/tmp"

    if ! pg_ctlcluster 15 main status >/dev/null 2>&1; then
        pg_ctlcluster 15 main start
        PG_STARTED=1
    fi
    if [ -z "$(runuser -u postgres -- psql -tAc "select 1 from pg_database where datname = 'imagewebapp'")" ]; then
        runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -c "create role imageweb login password 'imageweb'" \
            -c "create database imagewebapp owner imageweb"
        PGPASSWORD=imageweb psql -q -h 127.0.0.1 -U imageweb -d imagewebapp -v ON_ERROR_STOP=1 -f "$APP/App_Data/ScanImage.sql"
    fi

    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStub.dll > "$RUN/stub.log" 2>&1 &
    PIDS+=($!)

    (cd "$APP" && exec env MONO_IOMAP=all fastcgi-mono-server4 /socket=tcp:127.0.0.1:9000 /applications=/:"$APP" \
        > "$RUN/host.log" 2>&1) &
    PIDS+=($!)

    cat > "$RUN/nginx.conf" <<EOF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_max_body_size 50m;
    client_body_temp_path $RUN/tmp/body;
    proxy_temp_path $RUN/tmp/proxy;
    fastcgi_temp_path $RUN/tmp/fastcgi;
    uwsgi_temp_path $RUN/tmp/uwsgi;
    scgi_temp_path $RUN/tmp/scgi;
    server {
        listen 127.0.0.1:8080;
        root $APP;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
EOF
    nginx -c "$RUN/nginx.conf" &
    PIDS+=($!)

    for _ in $(seq 120); do
        if curl -sf -o /dev/null http://127.0.0.1:8080/src/UploadService.asmx; then
            echo "ImageWebApp: http://127.0.0.1:8080/src/Default.aspx"
            return
        fi
        sleep 1
    done
    echo "the host did not answer; see $RUN/host.log" >&2
    exit 1
}

case "${1:-}" in
    start) up; wait ;;
    test) up; dotnet test tests/ImageWebApp.Tests/ImageWebApp.Tests.csproj ;;
    *) echo "usage: $0 start|test" >&2; exit 2 ;;
esac
