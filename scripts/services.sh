#!/usr/bin/env bash
# Installs, where missing, and starts what the worker talks to: Debian's RabbitMQ server and the
# stand-in server in stubs/server (its log goes to stubs/server/stub.log).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)

if ! command -v rabbitmq-server >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server >/dev/null
fi
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  service rabbitmq-server start >/dev/null 2>&1 </dev/null
fi
rabbitmqctl -q await_startup --timeout 120
rabbitmq-plugins -q enable rabbitmq_management >/dev/null  # rabbitmqadmin, to read the queues by hand

if [ ! -d "$root/stubs/server/node_modules" ]; then
  (cd "$root/stubs/server" && npm ci --silent)
fi
if ! curl -sf http://127.0.0.1:${STUB_PORT:-3100}/stub/sent >/dev/null; then
  (
    cd "$root/stubs/server"
    # The stand-in outlives this script, so it keeps none of the caller's pipes open.
    for fd in $(ls /proc/$BASHPID/fd); do [ "$fd" -gt 2 ] && eval "exec $fd>&-" 2>/dev/null; done
    setsid nohup node server.js >stub.log 2>&1 </dev/null &
  )
  for _ in $(seq 50); do curl -sf http://127.0.0.1:${STUB_PORT:-3100}/stub/sent >/dev/null && break; sleep 0.2; done
fi
echo "RabbitMQ and the stand-in server are up"
