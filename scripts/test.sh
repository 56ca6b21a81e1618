#!/usr/bin/env bash
# Builds the worker and runs the tests against RabbitMQ and the stand-in server.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
STUB_STORAGE_LIMIT=${STUB_STORAGE_LIMIT:-1048576} bash "$root/scripts/services.sh"
dotnet test "$root/tests/BrataVel.Tests" "$@"
