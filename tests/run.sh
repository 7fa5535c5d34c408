#!/usr/bin/env bash
# Compila y corre todas las pruebas contra un PostgreSQL descartable.
set -euo pipefail
cd "$(dirname "$0")/.."

# Paquetes de Debian que hacen falta (Mono, WinForms, Xvfb y PostgreSQL).
need=()
for pkg in mono-devel libmono-system-windows-forms4.0-cil xvfb xauth postgresql; do
    dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build tests/StockTests.csproj

# Cluster de PostgreSQL propio, en una carpeta temporal y un puerto libre.
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
data=$(mktemp -d)
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
as_pg() { if [ "$(id -u)" = 0 ]; then chown -R postgres "$data"; runuser -u postgres -- "$@"; else "$@"; fi; }
stop_pg() { as_pg "$pgbin/pg_ctl" -D "$data/db" -m fast stop >/dev/null 2>&1 || true; rm -rf "$data"; }
trap stop_pg EXIT
as_pg "$pgbin/initdb" -D "$data/db" -A trust -U postgres >/dev/null
as_pg "$pgbin/pg_ctl" -D "$data/db" -l "$data/pg.log" -w \
    -o "-p $port -k $data -c listen_addresses=127.0.0.1" start >/dev/null
"$pgbin/createdb" -h 127.0.0.1 -p "$port" -U postgres stock_test

STOCK_TEST_DB_PORT=$port STOCK_TEST_DB_NAME=stock_test \
    xvfb-run -a dotnet test tests/StockTests.csproj --no-build
