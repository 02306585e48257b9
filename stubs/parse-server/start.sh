#!/bin/bash
# Starts the DIVR back end stand-in: PostgreSQL 15 + PostGIS and parse-server on 127.0.0.1, seeds Config and City.
# `start.sh stop` stops the server.
set -e
cd "$(dirname "$0")"
export DIVR_DATA_DIR="${DIVR_DATA_DIR:-/tmp/divr-parse}"
URL="http://127.0.0.1:${PARSE_PORT:-1337}/parse"
PID="$DIVR_DATA_DIR/server.pid" LOG="$DIVR_DATA_DIR/server.log"
H=(-s -H "X-Parse-Application-Id: ${PARSE_APP_ID:-divr}" -H "X-Parse-Master-Key: ${PARSE_MASTER_KEY:-divr-master}" -H "Content-Type: application/json")
if [ "$1" = stop ]; then
    [ -f "$PID" ] && kill "$(cat "$PID")" 2>/dev/null; rm -f "$PID"; exit 0
fi
command -v node >/dev/null || { echo "node (>= 20.19) is required" >&2; exit 1; }
mkdir -p "$DIVR_DATA_DIR"

missing=()
for p in postgresql postgresql-15-postgis-3 curl; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get install -y --no-install-recommends "${missing[@]}" || { apt-get update && apt-get install -y --no-install-recommends "${missing[@]}"; }
fi
[ -d node_modules ] || npm ci --no-audit --no-fund

pg_lsclusters -h | grep -q '^15 *main ' || pg_createcluster 15 main
pg_lsclusters -h | grep -q '^15 *main .* online' || pg_ctlcluster 15 main start
sql() { PGOPTIONS='--client-min-messages=warning' runuser -u postgres -- psql -qtAX "$@"; }
[ "$(sql -c "SELECT 1 FROM pg_roles WHERE rolname='divr'")" = 1 ] || sql -c "CREATE ROLE divr LOGIN PASSWORD 'divr'"
[ "$(sql -c "SELECT 1 FROM pg_database WHERE datname='divr'")" = 1 ] || sql -c "CREATE DATABASE divr OWNER divr"
sql -d divr -c "CREATE EXTENSION IF NOT EXISTS postgis"

up() { curl "${H[@]}" -f "$URL/health" | grep -q '"ok"'; }
if ! up; then
    nohup setsid node server.js >"$LOG" 2>&1 </dev/null &
    echo $! >"$PID"
    for _ in $(seq 60); do up && break; sleep 1; done
    up || { cat "$LOG"; exit 1; }
fi

json() { node -e "process.stdout.write(JSON.stringify($1))"; }
json '{ params: require("./config.json") }' | curl "${H[@]}" -f -X PUT "$URL/config" -d @- >/dev/null
if curl "${H[@]}" "$URL/classes/City?limit=1&keys=objectId" | grep -qF '"results":[]'; then
    json '{ requests: require("./cities.json").map(c => ({ method: "POST", path: "/parse/classes/City", body: { Name: c.Name,
        SearchName: c.Name.toLowerCase(), Country: c.Country, Location: { __type: "GeoPoint", latitude: c.Latitude, longitude: c.Longitude } } })) }' \
        | curl "${H[@]}" -f -X POST "$URL/batch" -d @- >/dev/null
fi
echo "DIVR parse-server is up at $URL"
