#!/bin/bash
# OpenLDAP (Debian slapd) on 127.0.0.1:389 for 020_AlmeTix: base dc=dorneno,dc=test,
# anonymous read and a default search base (NovellAuthenticate searches from the empty DN),
# loaded with the small directory of examples/data/ldaplogin/directory.ldif.
set -e
cd "$(dirname "$0")/../.."
export DEBIAN_FRONTEND=noninteractive
if ! dpkg -s slapd ldap-utils >/dev/null 2>&1; then
  debconf-set-selections <<'PRESEED'
slapd slapd/no_configuration boolean false
slapd slapd/domain string dorneno.test
slapd shared/organization string Dorneno Test
slapd slapd/password1 password admin-secret
slapd slapd/password2 password admin-secret
slapd slapd/purge_database boolean true
slapd slapd/move_old_database boolean true
PRESEED
  (apt-get install -y -qq slapd ldap-utils >/dev/null 2>&1) || { apt-get update -qq && apt-get install -y -qq slapd ldap-utils >/dev/null; }
fi
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 389; then
  mkdir -p /var/run/slapd && chown openldap:openldap /var/run/slapd
  slapd -h "ldap://127.0.0.1:389/ ldapi:///" -u openldap -g openldap
  for i in $(seq 1 40); do port_open 389 && break; sleep 0.25; done
  port_open 389 || { echo "slapd did not start" >&2; exit 1; }
fi
bash examples/data/ldaplogin/load.sh
# ready when a test user can bind
for i in $(seq 1 40); do
  ldapwhoami -x -H ldap://127.0.0.1:389 -D uid=alice,ou=people,dc=dorneno,dc=test -w alice-secret >/dev/null 2>&1 && break
  sleep 0.25
done
