#!/usr/bin/env bash
# Serves the time-stamping site on 127.0.0.1: fastcgi-mono-server4 on a loopback port, nginx in front.
# Usage: start-site.sh [PORT] [SITE_FOLDER]   (defaults: 8080 and the built site, 002_X509/src)
# Pid and log files go to RUN_DIR (default /tmp/security-site-PORT); stop-site.sh PORT ends the
# processes this script started.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-8080}"
site="$(cd "${2:-$here/src}" && pwd)"
run="${RUN_DIR:-/tmp/security-site-$port}"
mkdir -p "$run"
# Mono's certificate store of the user running the site (Current User / My), which Windows always has.
mkdir -p "$HOME/.config/.mono/certs/My"
fastcgi_port="$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"

MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fastcgi_port" \
    >"$run/fastcgi.log" 2>&1 &
echo $! >"$run/fastcgi.pid"

sed -e "s|@RUN@|$run|g" -e "s|@PORT@|$port|g" -e "s|@SITE@|$site|g" -e "s|@FASTCGI_PORT@|$fastcgi_port|g" \
    "$here/nginx.conf" >"$run/nginx.conf"
nohup nginx -c "$run/nginx.conf" -p "$run" >"$run/nginx.log" 2>&1 &
echo $! >"$run/nginx-master.pid"

# The first request compiles the page; wait until get.aspx answers.
for i in $(seq 1 120); do
    if curl -sf "http://127.0.0.1:$port/get.aspx" -o /dev/null; then
        echo "The site is served at http://127.0.0.1:$port/ (pids in $run)"
        exit 0
    fi
    sleep 1
done
echo "The site did not answer; see $run" >&2
exit 1
