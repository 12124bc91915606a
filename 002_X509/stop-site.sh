#!/usr/bin/env bash
# Ends the processes that start-site.sh PORT started, by the pids it recorded (TERM: the nginx
# master ends its workers).
port="${1:-8080}"
run="${RUN_DIR:-/tmp/security-site-$port}"
for pidfile in "$run/nginx-master.pid" "$run/fastcgi.pid"; do
    [ -f "$pidfile" ] || continue
    pid="$(cat "$pidfile")"
    kill "$pid" 2>/dev/null
    for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    rm -f "$pidfile"
done
exit 0
