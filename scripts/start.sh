#!/usr/bin/env bash
# The README's start command: MariaDB with schema and seed, the webhook stand-in on 127.0.0.1:5080,
# then the example host on http://127.0.0.1:5000 (Development).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/db.sh
dotnet build BrabeRio.ApiAuthorization.slnx
dotnet stubs/WebhookStandIn/bin/Debug/net10.0/WebhookStandIn.dll --urls http://127.0.0.1:5080 &
STAND_IN=$!
trap 'kill $STAND_IN 2>/dev/null' EXIT
dotnet run --no-build --project example -- --urls http://127.0.0.1:5000 --environment Development
