#!/bin/bash
# Builds the site and serves it on 127.0.0.1:$PORT (8080 unless set) until stopped:
# nginx in front, mono-fastcgi-server4 running the ASP.NET site in src/.
set -e
cd "$(dirname "$0")"
root=$PWD/src
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
dotnet build src -nologo -v q
[ -f src/App_Data/track.db ] || sqlite3 src/App_Data/track.db < src/App_Data/schema.sql
sed "s|RUN|$run|g; s|PORT|${PORT:-8080}|g; s|ROOT|$root|g" nginx.conf > "$run/nginx.conf"
MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$root" --socket=unix:"$run/fcgi.sock" &
nginx -c "$run/nginx.conf" &
wait -n
