#!/usr/bin/env bash
# Serves the web application (src/Continua/Web, built by `dotnet build Continua.sln`) under Mono:
# fastcgi-mono-server4 (on the loopback FASTCGI_PORT, its default address) behind nginx on http://localhost:PORT/ until stopped.
# Usage: serve.sh [PORT [FASTCGI_PORT]]   (defaults 8080 and 9100)
set -euo pipefail
export PATH="$PATH:/usr/sbin:/sbin"
here=$(cd "$(dirname "$0")" && pwd)
web=$(cd "$here/../../src/Continua/Web" && pwd)
port=${1:-8080}
fastcgi_port=${2:-9100}
run=$(mktemp -d)
sed -e "s/@PORT@/$port/" -e "s/@FASTCGI_PORT@/$fastcgi_port/" -e "s|@WEB@|$web|" "$here/nginx.conf" > "$run/nginx.conf"

fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:"$fastcgi_port" &
fastcgi=$!
nginx -p "$run" -c "$run/nginx.conf" &
server=$!
stop() { kill "$server" "$fastcgi" 2>/dev/null || true; wait; rm -rf "$run"; }
trap 'stop; exit 0' INT TERM
trap stop EXIT
echo "Serving $web on http://localhost:$port/"
wait -n
