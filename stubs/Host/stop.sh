#!/usr/bin/env bash
# Example site standing in for the host: stops, by their PID files in stubs/Host/run/, what start.sh started (nginx, fastcgi-mono-server4, content service).
run="$(cd "$(dirname "$0")" && pwd)/run"
for name in nginx fastcgi contentservice; do
    file="$run/$name.pid"
    [ -f "$file" ] || continue
    pid=$(cat "$file")
    if kill "$pid" 2>/dev/null; then
        for _ in $(seq 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
        echo "stopped $name ($pid)"
    fi
    rm -f "$file"
done
