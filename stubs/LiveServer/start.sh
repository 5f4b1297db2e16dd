#!/bin/sh
# Starts the stand-in Live server (stubs/LiveServer) in the background, once: points the Live
# host names at this machine, builds, starts, waits until it answers, and prints the line that
# makes a phone process trust its certificate. LIVE_DATA (default /tmp/live-data) holds its
# files, certificate and log; LIVE_PORT (default 443) its port.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
data=${LIVE_DATA:-/tmp/live-data}
port=${LIVE_PORT:-443}
grep -q '^127\.0\.0\.1[[:space:]].*oauth\.live\.com' /etc/hosts || echo '127.0.0.1 oauth.live.com apis.live.net' >> /etc/hosts
up() { curl -s -o /dev/null --cacert "$data/live.pem" "https://oauth.live.com:$port/desktop"; }
if ! up; then
    dotnet build "$dir/LiveServer.csproj" -c Release -v q -nologo >/dev/null
    mkdir -p "$data"
    nohup dotnet "$dir/bin/Release/net10.0/LiveServer.dll" --port "$port" --data "$data" >"$data/server.log" 2>&1 &
    echo $! >"$data/server.pid"
    i=0
    until up; do
        i=$((i + 1))
        [ $i -le 100 ] && kill -0 "$(cat "$data/server.pid")" 2>/dev/null || { cat "$data/server.log"; exit 1; }
        sleep 0.2
    done
fi
echo "export SSL_CERT_FILE=$data/live.pem"
