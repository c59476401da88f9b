#!/usr/bin/env bash
# The README's test command: MariaDB with schema and seed, then build and run the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/db.sh
dotnet test BrabeRio.ApiAuthorization.slnx "$@"
