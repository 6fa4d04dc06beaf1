#!/bin/bash
# Builds POSMySQL into src/bin, starts MariaDB (data in .run/db), fastcgi-mono-server4 and nginx
# on 127.0.0.1 and prints the page's URL.
#   bash run.sh        start
#   bash run.sh test   start, run the tests, stop
#   bash run.sh stop   stop what run.sh started
set -e
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
SQL="mariadb --no-defaults -S $RUN/mysqld.sock -u root"
URL=http://127.0.0.1:8080/OpenCashDrawerReport.aspx

stop() {
    nginx -p "$ROOT" -c conf/nginx.conf -s stop 2>/dev/null || true
    [ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
    [ -f "$RUN/mysqld.pid" ] && kill "$(cat "$RUN/mysqld.pid")" 2>/dev/null || true
    rm -f "$RUN/fastcgi.pid"
}

if [ "$1" = stop ]; then stop; exit 0; fi
if [ "$1" = test ]; then trap stop EXIT; fi

mkdir -p "$RUN"
dotnet build POSMySQL -nologo -v q

if ! $SQL -e 'SELECT 1' >/dev/null 2>&1; then
    # The page names one table both productLevel and productlevel.
    [ -d "$RUN/db/mysql" ] || mariadb-install-db --no-defaults --user=root --datadir="$RUN/db" --lower-case-table-names=1 >"$RUN/install-db.log"
    setsid mariadbd --no-defaults --user=root --datadir="$RUN/db" --socket="$RUN/mysqld.sock" --port=3307 \
        --bind-address=127.0.0.1 --skip-name-resolve --lower-case-table-names=1 \
        --pid-file="$RUN/mysqld.pid" --log-error="$RUN/mysqld.log" </dev/null >/dev/null 2>&1 &
    for i in $(seq 60); do $SQL -e 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
fi
$SQL <<'END'
CREATE DATABASE IF NOT EXISTS pos;
CREATE USER IF NOT EXISTS 'pos'@'127.0.0.1' IDENTIFIED BY 'pos';
GRANT ALL ON pos.* TO 'pos'@'127.0.0.1';
END
$SQL pos <db/schema.sql

running() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
if ! running "$RUN/fastcgi.pid"; then
    setsid fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 \
        </dev/null >"$RUN/fastcgi.log" 2>&1 &
    echo $! >"$RUN/fastcgi.pid"
fi
running "$RUN/nginx.pid" || nginx -p "$ROOT" -c conf/nginx.conf
# The first request compiles the page; nginx answers 502 until fastcgi-mono-server4 listens.
for i in $(seq 120); do
    case $(curl -s -o /dev/null -w '%{http_code}' "$URL") in 000|502) sleep 1 ;; *) break ;; esac
done

if [ "$1" = test ]; then
    dotnet test tests -nologo
else
    echo "Open Cash Drawer Report: $URL"
fi
