#!/usr/bin/env bash
# Builds both parts, starts the SQL Server stand-in with the log schema and the page's table,
# fastcgi-mono-server4 and nginx on 127.0.0.1, and prints the page's address. Ctrl-C stops them all.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
run=$(mktemp -d /tmp/backend-example.XXXXXX)

dotnet build "$root/Backend.slnx" -v q -nologo >/dev/null
mkdir -p "$here/bin"
cp "$root"/SyraNo/bin/Debug/net48/{SyraNo,Helper,Oracle.DataAccess}.dll "$here/bin/"

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$run"; }
trap stop EXIT INT TERM

mono "$root/stubs/TdsServer/bin/Debug/net48/TdsServer.exe" --port 14330 --data "$run/data" \
    --init "example=$root/SyraNo/schema/LogTables.sql" --init "example=$here/Note.sql" > "$run/tds.log" 2>&1 &
pids+=($!)
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$here"/ /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
pids+=($!)
sed -e "s|EXAMPLE_DIR|$here|g" -e "s|RUN_DIR|$run|g" "$here/nginx.conf" > "$run/nginx.conf"
nginx -c "$run/nginx.conf" -g 'daemon off;' 2>>"$run/nginx-error.log" &
pids+=($!)

echo "Example page: http://127.0.0.1:8080/Default.aspx (logs in $run; Ctrl-C stops it)"
wait
