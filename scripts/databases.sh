#!/usr/bin/env bash
# Installs and starts MariaDB and PostgreSQL where missing, and creates on each a database uow
# owned by the user uow (password uow). Running it again is harmless.
set -euo pipefail
if [ ! -x /usr/sbin/mariadbd ] || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q mariadb-server postgresql
fi
service mariadb start
service postgresql start

mariadb -e "CREATE DATABASE IF NOT EXISTS uow;
CREATE USER IF NOT EXISTS 'uow'@'localhost' IDENTIFIED BY 'uow';
GRANT ALL ON uow.* TO 'uow'@'localhost';"

cd /tmp
if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'uow'\"" | grep -q 1; then
    su postgres -c "psql -c \"CREATE USER uow PASSWORD 'uow'\""
fi
if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'uow'\"" | grep -q 1; then
    su postgres -c "createdb -O uow uow"
fi
