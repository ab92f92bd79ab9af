#!/usr/bin/env bash
# Installs MariaDB (Debian's mariadb-server) when it is missing, starts it, and creates the
# gateway's database, user, tables and shared settings from src/schema.sql.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < src/schema.sql
