#!/usr/bin/env bash
# Runs a command against the stand-in for a MongoDB server (server.js in this folder):
# installs its npm packages when missing, makes a throwaway TLS key and certificate, starts it
# on free localhost ports, exports MELVAREX_MONGO_URL and MELVAREX_MONGO_TLS_URL, runs the
# command, stops the stand-in and exits with the command's status.
# Usage: stubs/mongo-server/run.sh COMMAND...
set -e
here=$(cd "$(dirname "$0")" && pwd)
[ -d "$here/node_modules/mingo" ] || (cd "$here" && npm ci --silent --no-audit --no-fund)
tmp=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
node "$here/server.js" 0 0 "$tmp/key.pem" "$tmp/cert.pem" > "$tmp/log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$tmp"' EXIT
for _ in $(seq 100); do
    grep -q 'tls' "$tmp/log" && break
    kill -0 $server 2>/dev/null || { cat "$tmp/log"; exit 1; }
    sleep 0.1
done
ports=$(sed -n 's/.*:\([0-9]*\), tls .*:\([0-9]*\)$/\1 \2/p' "$tmp/log")
[ -n "$ports" ] || { echo "mongo stand-in did not start"; cat "$tmp/log"; exit 1; }
read -r port tls_port <<< "$ports"
export MELVAREX_MONGO_URL="mongodb://localhost:$port"
export MELVAREX_MONGO_TLS_URL="mongodb://localhost:$tls_port/?tls=true&tlsInsecure=true"
set +e
"$@"
