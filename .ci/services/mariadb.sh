#!/bin/bash
# MariaDB for the core DornenoDoc (034_DornenoDoc): installs mariadb-server if missing, starts it on
# 127.0.0.1 when it is not running, and creates the test database dorneno_test (user dorneno/dorneno)
# that 034_DornenoDoc/Database/DornenoAdmin.ini names. Idempotent.
set -e
cd "$(dirname "$0")/../.."
export DEBIAN_FRONTEND=noninteractive
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
  apt-get update -qq && apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mysqladmin -uroot ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  service mariadb start >/dev/null 2>&1 || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mysqladmin -uroot ping >/dev/null 2>&1 && break; sleep 1; done
  mysqladmin -uroot ping >/dev/null
fi
bash 034_DornenoDoc/Database/create-database.sh dorneno_test dorneno dorneno
