#!/bin/bash
# IMAP for 027's mail service: Debian dovecot-imapd on 127.0.0.1:143 with its own configuration
# (/etc/dovecot/ixvidex-test.conf): plain-text login without TLS, one test mailbox, login ixvidex,
# password ixvidex-secret (Maildir under /var/lib/dorneno-mail). The tests fill the mailbox over IMAP.
set -e
export DEBIAN_FRONTEND=noninteractive
if ! dpkg -s dovecot-imapd >/dev/null 2>&1; then
  (apt-get install -y -qq dovecot-imapd >/dev/null 2>&1) || { apt-get update -qq && apt-get install -y -qq dovecot-imapd >/dev/null; }
fi
CONF=/etc/dovecot/ixvidex-test.conf
cat > "$CONF" <<'CONF'
protocols = imap
listen = 127.0.0.1
base_dir = /run/dovecot-ixvidex
state_dir = /var/lib/dovecot-ixvidex
log_path = /var/log/dovecot-ixvidex.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = 1
mail_location = maildir:/var/lib/dorneno-mail/%u/Maildir
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u /etc/dovecot/ixvidex-users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=/var/lib/dorneno-mail/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 143
  }
  inet_listener imaps {
    port = 0
  }
}
CONF
echo 'ixvidex:{PLAIN}ixvidex-secret' > /etc/dovecot/ixvidex-users
mkdir -p /var/lib/dorneno-mail /var/lib/dovecot-ixvidex && chown mail:mail /var/lib/dorneno-mail
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 143; then
  dovecot -c "$CONF"
  for i in $(seq 1 40); do port_open 143 && break; sleep 0.25; done
  port_open 143 || { echo "dovecot did not start" >&2; tail -20 /var/log/dovecot-ixvidex.log; exit 1; }
fi
