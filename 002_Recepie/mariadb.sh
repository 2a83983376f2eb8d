#!/usr/bin/env bash
# Starts Debian's MariaDB server on this machine when it is not running, then creates the
# database and the user that site 002 reads from 002_Recepie/src/appsettings.json
# (the tests use databases named recepie_*, which the same grant covers).
set -e
if ! mariadb-admin ping > /dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    setsid mysqld_safe --user=mysql > /dev/null 2>&1 < /dev/null &
    for _ in $(seq 60); do
        mariadb-admin ping > /dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS recepie;
CREATE USER IF NOT EXISTS 'recepie'@'localhost' IDENTIFIED BY 'recepie';
GRANT ALL PRIVILEGES ON `recepie%`.* TO 'recepie'@'localhost';
SQL
