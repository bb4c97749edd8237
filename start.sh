#!/usr/bin/env bash
# Builds and starts AutoUploadAPI on 127.0.0.1, as root: MariaDB with the schema, the SQL Server
# stand-in (stubs/) on 1433, fastcgi-mono-server4 on 9000 and nginx on 8080. Run it again to restart.
set -euo pipefail
cd "$(dirname "$0")"
run=/tmp/AutoUploadAPI
mkdir -p "$run"

pkill -f SqlServerStandIn.dll || true
pkill -f fastcgi-mono-server4.exe || true
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true

dotnet build src/AutoUploadAPI -nologo -v q
dotnet build stubs/SqlServerStandIn -c Release -nologo -v q

service mariadb start
mariadb < src/AutoUploadAPI/DAL/Schema.sql

nohup dotnet stubs/SqlServerStandIn/bin/Release/net10.0/SqlServerStandIn.dll > "$run/standin.log" 2>&1 &
nohup fastcgi-mono-server4 /applications=/:"$PWD/src/AutoUploadAPI" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
sleep 1
nginx -p "$run" -c "$PWD/conf/nginx.conf"

for i in $(seq 60); do
  if curl -sf -m 30 http://127.0.0.1:8080/api/LeadPush | grep -q "API is working"; then
    echo "AutoUploadAPI is up on http://127.0.0.1:8080/api/LeadPush"
    exit 0
  fi
  sleep 1
done
echo "AutoUploadAPI did not answer; see $run/*.log" >&2
exit 1
