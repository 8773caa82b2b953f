#!/usr/bin/env bash
# Starts the stand-ins used by the tests and the example, each only when its port is closed:
# the MongoDB stand-in (mongo/server.js) on localhost:27017 and s3rver on localhost:4568 with the
# bucket of the local settings. Installs their npm packages when missing; logs and the ids of
# the started processes go to stubs/logs/.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cd "$here"
[ -d node_modules ] || npm ci --no-audit --no-fund >/dev/null
mkdir -p logs
bucket=$(node -p "require('../src/Settings/local.json').LogbookImagesBucket")

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! port_open 27017; then
  nohup node mongo/server.js >logs/mongo.log 2>&1 &
  echo $! >logs/mongo.pid
fi
if ! port_open 4568; then
  rm -rf "$here/logs/s3data"
  nohup node node_modules/.bin/s3rver -d "$here/logs/s3data" -a localhost -p 4568 --allow-mismatched-signatures --configure-bucket "$bucket" >logs/s3rver.log 2>&1 &
  echo $! >logs/s3rver.pid
fi
for _ in $(seq 1 100); do
  port_open 27017 && port_open 4568 && exit 0
  sleep 0.2
done
echo "stand-ins did not start; see $here/logs" >&2
exit 1
