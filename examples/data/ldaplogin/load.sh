#!/bin/bash
# Loads the small test directory into slapd on 127.0.0.1 (idempotent): sets the default search
# base that NovellAuthenticate's anonymous search from "" needs, then adds directory.ldif.
set -e
here="$(dirname "$0")"
ldapmodify -Q -Y EXTERNAL -H ldapi:/// >/dev/null 2>&1 <<'LDIF' || true
dn: olcDatabase={-1}frontend,cn=config
changetype: modify
replace: olcDefaultSearchBase
olcDefaultSearchBase: dc=dorneno,dc=test
LDIF
ldapadd -c -x -H ldap://127.0.0.1:389 -D cn=admin,dc=dorneno,dc=test -w admin-secret \
  -f "$here/directory.ldif" >/dev/null 2>&1 || true
ldapsearch -x -LLL -H ldap://127.0.0.1:389 -b dc=dorneno,dc=test "(uid=alice)" dn | grep -q "uid=alice" \
  || { echo "LDAP directory not loaded" >&2; exit 1; }
