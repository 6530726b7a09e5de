#!/bin/bash
# Stand-in hosts for the tests and the programs on this machine: starts MariaDB (the panel's
# MySQL database, loaded from stubs/psa.sql) and Dovecot (the IMAP4 mail server) on loopback.
set -e
cd "$(dirname "$0")"
# Table names without case, as on the panel's Windows MySQL (the code writes IP_Addresses and ip_addresses).
printf '[mysqld]\nlower_case_table_names = 1\n' > /etc/mysql/mariadb.conf.d/90-panel.cnf
if [ "$(mysql -N -e 'select @@lower_case_table_names' 2> /dev/null)" = 0 ]; then
    service mariadb restart > /dev/null
fi
if ! mysqladmin ping --silent > /dev/null 2>&1; then
    service mariadb start > /dev/null
    for i in $(seq 1 30); do mysqladmin ping --silent > /dev/null 2>&1 && break; sleep 1; done
fi
mysql < psa.sql
if ! (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null; then
    mkdir -p /tmp/mailstub/mail
    touch /tmp/mailstub/users
    chmod 1777 /tmp/mailstub/mail
    chmod 666 /tmp/mailstub/users
    dovecot -c "$PWD/dovecot.conf"
    for i in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && break; sleep 1; done
fi
