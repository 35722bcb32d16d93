#!/usr/bin/env bash
# Starts the built service: fastcgi-mono-server4 runs the ASP.NET application of APP_DIR (its
# Global.asax, Web.config and bin/), and nginx serves it on 127.0.0.1:PORT. Stops both on exit.
# Usage: host/start.sh [PORT] [APP_DIR]   (defaults: 8080, 002_SEEAppInterfaceWeb)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
app=$(cd "${2:-$here/../002_SEEAppInterfaceWeb}" && pwd)
run=$(mktemp -d /tmp/seeapp-host.XXXXXX)
user=""
[ "$(id -u)" = 0 ] && user="user root;"
sed -e "s|@PORT@|$port|g; s|@APP@|$app|g; s|@RUN@|$run|g; s|@USER@|$user|g" "$here/nginx.conf.template" >"$run/nginx.conf"
export MONO_IOMAP=all
fastcgi-mono-server4 --applications=/:"$app" --socket=unix:"$run/fastcgi.sock" --printlog --loglevels=Error &
fcgi=$!
nginx -c "$run/nginx.conf" -p "$run/" -g 'daemon off;' &
ngx=$!
trap 'kill $fcgi $ngx 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' TERM INT
echo "Service: http://127.0.0.1:$port/"
wait -n
