#!/usr/bin/env bash
# Stand-in for the plant's MES database: installs MariaDB when it is missing, starts it on this
# machine and loads nsb.sql (the NSB database, its procedure and the program's login).
set -euo pipefail
if ! command -v mariadbd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < "$(dirname "$0")/nsb.sql"
