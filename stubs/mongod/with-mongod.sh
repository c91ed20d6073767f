#!/usr/bin/env bash
# Runs CMD against the MongoDB stand-in (server.js): installs its npm packages when missing,
# starts it on a free port, exports the connection-string setting, runs CMD, stops the server
# and exits with CMD's status.  Usage: stubs/mongod/with-mongod.sh CMD...
set -u
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -d "$here/node_modules/mingo" ] || [ ! -d "$here/node_modules/bson" ]; then
  (cd "$here" && npm ci --no-audit --no-fund >&2) || exit 1
fi
log=$(mktemp)
node "$here/server.js" 0 >"$log" 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 1 100); do
  port=$(sed -n 's/^listening //p' "$log")
  [ -n "$port" ] && break
  kill -0 $pid 2>/dev/null || { cat "$log" >&2; exit 1; }
  sleep 0.1
done
[ -n "$port" ] || { echo "the MongoDB stand-in did not start" >&2; exit 1; }
export MongoDbConnectionString="mongodb://127.0.0.1:$port/?directConnection=true"
"$@"
