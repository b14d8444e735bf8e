#!/bin/bash
# Database area: a private MariaDB server on 127.0.0.1 with a test database and user,
# and a writable folder for the integrations' property files. Sourced by .ci/run: no exit, quiet.
export SEAGULL_DB_HOST=127.0.0.1 SEAGULL_DB_PORT=33306 SEAGULL_DB_NAME=seagull_test SEAGULL_DB_USER=seagull SEAGULL_DB_PASSWORD=seagull
_sgdb_dir=/var/tmp/seagull-mariadb
_sgdb_ping() { mariadb-admin --protocol=tcp -h "$SEAGULL_DB_HOST" -P "$SEAGULL_DB_PORT" -u "$SEAGULL_DB_USER" -p"$SEAGULL_DB_PASSWORD" ping >/dev/null 2>&1; }
if ! command -v mariadbd >/dev/null 2>&1 && ! [ -x /usr/sbin/mariadbd ]; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null 2>&1 \
    || { apt-get update -qq >/dev/null 2>&1; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null 2>&1; } || true
fi
if ! _sgdb_ping; then
  if [ ! -d "$_sgdb_dir/data/mysql" ]; then
    mkdir -p "$_sgdb_dir" && chown mysql:mysql "$_sgdb_dir" || true
    mariadb-install-db --user=mysql --datadir="$_sgdb_dir/data" --skip-test-db >/dev/null 2>&1 || true
  fi
  (setsid /usr/sbin/mariadbd --user=mysql --datadir="$_sgdb_dir/data" --socket="$_sgdb_dir/mysqld.sock" \
     --pid-file="$_sgdb_dir/mysqld.pid" --bind-address=127.0.0.1 --port="$SEAGULL_DB_PORT" \
     --log-error="$_sgdb_dir/error.log" </dev/null >/dev/null 2>&1 &)
  for _i in $(seq 1 60); do [ -S "$_sgdb_dir/mysqld.sock" ] && mariadb -S "$_sgdb_dir/mysqld.sock" -u root -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
  mariadb -S "$_sgdb_dir/mysqld.sock" -u root -e "CREATE DATABASE IF NOT EXISTS $SEAGULL_DB_NAME;
    CREATE USER IF NOT EXISTS '$SEAGULL_DB_USER'@'127.0.0.1' IDENTIFIED BY '$SEAGULL_DB_PASSWORD';
    CREATE USER IF NOT EXISTS '$SEAGULL_DB_USER'@'localhost' IDENTIFIED BY '$SEAGULL_DB_PASSWORD';
    GRANT ALL ON $SEAGULL_DB_NAME.* TO '$SEAGULL_DB_USER'@'127.0.0.1';
    GRANT ALL ON $SEAGULL_DB_NAME.* TO '$SEAGULL_DB_USER'@'localhost';" >/dev/null 2>&1 || true
  for _i in $(seq 1 30); do _sgdb_ping && break; sleep 1; done
fi
# IntegrationAction keeps property files under CommonApplicationData (/usr/share on Mono).
mkdir -p /usr/share/Seagull/Services/Integrations/Data && chmod 777 /usr/share/Seagull/Services/Integrations/Data || true
unset _sgdb_dir _i || true; unset -f _sgdb_ping
