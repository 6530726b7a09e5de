#!/bin/bash
# Stand-in hosts for the tests and the programs on this machine: starts MariaDB (the panel's
# MySQL database, loaded from stubs/psa.sql) and Dovecot (the IMAP4 mail server) on loopback.
set -e
cd "$(dirname "$0")"
if ! mysqladmin ping --silent 2>/dev/null; then
    service mariadb start > /dev/null
    for i in $(seq 1 30); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql < psa.sql
