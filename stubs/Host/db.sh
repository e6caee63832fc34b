#!/usr/bin/env bash
# Starts MariaDB (127.0.0.1:3306) when it is not running, and creates database NAME (default dnn) with the
# host stand-in's schema, the module's Install.sql and the example site's seed when it does not exist yet.
# Usage: bash stubs/Host/db.sh [NAME] [--fresh]
set -euo pipefail
cd "$(dirname "$0")/../.."
db=${1:-dnn}
if ! mariadb -e "select 1" >/dev/null 2>&1; then
    service mariadb start >/dev/null 2>&1 || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for _ in $(seq 60); do mariadb -e "select 1" >/dev/null 2>&1 && break; sleep 1; done
fi
for host in 127.0.0.1 localhost; do
    mariadb -e "CREATE USER IF NOT EXISTS 'dnn'@'$host' IDENTIFIED BY 'dnn'; GRANT ALL ON *.* TO 'dnn'@'$host';"
done
[ "${2:-}" = --fresh ] && mariadb -e "DROP DATABASE IF EXISTS \`$db\`"
if ! mariadb -e "use \`$db\`" 2>/dev/null; then
    mariadb -e "CREATE DATABASE \`$db\`"
    for f in stubs/DotNetNuke/Schema.sql src/Providers/DataProviders/MariaDb/Install.sql stubs/Host/Seed.sql; do
        mariadb "$db" < "$f"
    done
fi
