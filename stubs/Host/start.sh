#!/usr/bin/env bash
# Example site standing in for the host: builds when needed, starts MariaDB (db.sh), the content service stand-in, fastcgi-mono-server4 and nginx.
# Usage: bash stubs/Host/start.sh   (logs and PID files in stubs/Host/run/; bash stubs/Host/stop.sh stops what it started)
set -euo pipefail
site="$(cd "$(dirname "$0")" && pwd)"
run="$site/run"
cd "$site/../.."
mkdir -p "$run"
alive() { [ -f "$run/$1.pid" ] && kill -0 "$(cat "$run/$1.pid")" 2>/dev/null; }
answers() { curl -s -o /dev/null -m 5 "$1"; }
wait_for() { for _ in $(seq "$2"); do answers "$1" && return 0; sleep 1; done; echo "no answer from $1 (see $run)" >&2; exit 1; }

service_dll=stubs/ContentService/bin/Debug/net10.0/ContentService.dll
newer=$(find src stubs/DotNetNuke stubs/StructuredContent stubs/ContentService stubs/Host/Code -newer "$site/bin/Host.dll" -type f \
    -not -path '*/bin/*' -not -path '*/obj/*' 2>/dev/null | head -1 || true)
if [ ! -f "$site/bin/Host.dll" ] || [ ! -f "$service_dll" ] || [ -n "$newer" ]; then
    echo "building..."
    dotnet build Visualizer.sln >"$run/build.log" 2>&1 || { tail -30 "$run/build.log"; exit 1; }
    touch "$site/bin/Host.dll"
fi

bash "$site/db.sh"

if ! answers http://127.0.0.1:5080/visualizer/dist/editor.js; then
    nohup dotnet "$service_dll" --urls http://127.0.0.1:5080 >"$run/contentservice.log" 2>&1 &
    echo $! >"$run/contentservice.pid"
    wait_for http://127.0.0.1:5080/visualizer/dist/editor.js 60
fi

if ! alive fastcgi; then
    MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 >"$run/fastcgi.log" 2>&1 &
    echo $! >"$run/fastcgi.pid"
fi

alive nginx || nginx -p "$site/" -c "$site/nginx.conf"

for _ in $(seq 180); do
    [ "$(curl -s -o /dev/null -m 30 -w '%{http_code}' http://127.0.0.1:8080/)" = 200 ] && { echo "http://127.0.0.1:8080/"; exit 0; }
    sleep 1
done
echo "the site does not answer 200 (see $run)" >&2
exit 1
