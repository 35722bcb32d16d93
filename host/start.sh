#!/usr/bin/env bash
# Starts the built service: fastcgi-mono-server4 runs the ASP.NET application of APP_DIR (its
# Global.asax, Web.config and bin/), and nginx serves it over HTTPS on 127.0.0.1:PORT, with the
# self-signed certificate host/tls/cert.pem (made on first start). Stops both on exit.
# Usage: host/start.sh [PORT] [APP_DIR]   (defaults: 8080, 002_SEEAppInterfaceWeb)
# With SEE_HTTP_PORT set, nginx also serves plain HTTP on that port.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
app=$(cd "${2:-$here/../002_SEEAppInterfaceWeb}" && pwd)
run=$(mktemp -d /tmp/seeapp-host.XXXXXX)
user=""
[ "$(id -u)" = 0 ] && user="user root;"
tls=$here/tls
if [ ! -f "$tls/cert.pem" ]; then
    new=$(mktemp -d "$here/.tls.XXXXXX")
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
        -addext subjectAltName=IP:127.0.0.1,DNS:localhost -keyout "$new/key.pem" -out "$new/cert.pem" 2>/dev/null
    mv -T "$new" "$tls" 2>/dev/null || rm -rf "$new"
fi
http_listen=""
[ -n "${SEE_HTTP_PORT:-}" ] && http_listen="listen 127.0.0.1:$SEE_HTTP_PORT;"
sed -e "s|@PORT@|$port|g; s|@APP@|$app|g; s|@RUN@|$run|g; s|@USER@|$user|g; s|@TLS@|$tls|g; s|@HTTP_LISTEN@|$http_listen|g" \
    "$here/nginx.conf.template" >"$run/nginx.conf"
export MONO_IOMAP=all
fastcgi-mono-server4 --applications=/:"$app" --socket=unix:"$run/fastcgi.sock" --printlog --loglevels=Error &
fcgi=$!
nginx -c "$run/nginx.conf" -p "$run/" -g 'daemon off;' &
ngx=$!
trap 'kill $fcgi $ngx 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' TERM INT
echo "Service: https://127.0.0.1:$port/ (certificate: $tls/cert.pem)"
wait -n
