#!/bin/bash
# Creates a MariaDB database for the Dorneno core, its user, and loads schema.sql into it.
# Usage: create-database.sh <database> <user> <password>   (run as root on the database machine)
# Idempotent: the tables are created only when missing, rows are kept.
set -e
if [ $# -ne 3 ]; then echo "usage: $0 <database> <user> <password>" >&2; exit 2; fi
DB="$1"; DBUSER="$2"; DBPWD="$3"
cd "$(dirname "$0")"
mysql -uroot <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB\` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS '$DBUSER'@'localhost' IDENTIFIED BY '$DBPWD';
CREATE USER IF NOT EXISTS '$DBUSER'@'127.0.0.1' IDENTIFIED BY '$DBPWD';
GRANT ALL PRIVILEGES ON \`$DB\`.* TO '$DBUSER'@'localhost';
GRANT ALL PRIVILEGES ON \`$DB\`.* TO '$DBUSER'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
mysql -uroot "$DB" < schema.sql
