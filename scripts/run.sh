#!/usr/bin/env bash
# Starts the worker for the account id given (1 by default), with RabbitMQ and the stand-in server.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/scripts/services.sh"
exec dotnet run --project "$root/src" -- "${1:-1}"
