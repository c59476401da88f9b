#!/usr/bin/env bash
# Installs MariaDB (Debian's mariadb-server) when it is missing, starts it when it is not running,
# then loads the library's schema and the example's seed rows.
set -euo pipefail
cd "$(dirname "$0")/.."
SUDO=$([ "$(id -u)" = 0 ] || echo sudo)

if ! command -v mariadbd >/dev/null 2>&1; then
  $SUDO apt-get update
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y mariadb-server
fi

if ! $SUDO mariadb-admin ping --silent >/dev/null 2>&1; then
  $SUDO /etc/init.d/mariadb start
fi

$SUDO mariadb < src/Sql/schema.sql
$SUDO mariadb < example/seed.sql
