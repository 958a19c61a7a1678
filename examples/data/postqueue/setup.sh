#!/bin/bash
# Sets this machine up so that PublicQueueReceiver, unchanged, reaches azurite. The receiver builds
# "DefaultEndpointsProtocol=https;...;EndpointSuffix=<suffix>", i.e. https://<account>.queue.<suffix>
# on port 443. The Post API stand-in (stubs/PostApi/post-data.json) answers the suffix
# "azurite.test", so this script:
#   1. names devstoreaccount1.queue.azurite.test as 127.0.0.1 in /etc/hosts,
#   2. makes a small CA and a certificate for that name and adds the CA to the system's and
#      Mono's trust (update-ca-certificates runs Mono's cert-sync hook),
#   3. starts a second azurite queue service with that certificate on https://127.0.0.1:443
#      (azurite reads the account from the host name, "production-style URL").
# It also starts the Post API stand-in (.ci/services/postapi.sh). Idempotent. Needs root.
set -e
cd "$(dirname "$0")/../../.."
host=devstoreaccount1.queue.azurite.test
tls=/var/lib/dorneno-azurite-tls
bash .ci/services/azurite.sh     # installs azurite
bash .ci/services/postapi.sh

grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts

if [ ! -f "$tls/server.pem" ]; then
  mkdir -p "$tls" && cd "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Dorneno azurite test CA" \
    -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout server.key -out server.csr 2>/dev/null
  printf "subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n" "$host" > ext.cnf
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 \
    -extfile ext.cnf -out server.pem 2>/dev/null
  cp ca.pem /usr/local/share/ca-certificates/dorneno-azurite-test.crt
  update-ca-certificates >/dev/null 2>&1
  cd - >/dev/null
fi

port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 443; then
  mkdir -p /tmp/azurite-https
  nohup azurite-queue --silent --disableTelemetry --skipApiVersionCheck --location /tmp/azurite-https \
    --queueHost 127.0.0.1 --queuePort 443 --cert "$tls/server.pem" --key "$tls/server.key" \
    >/tmp/azurite-https/azurite.log 2>&1 &
  for i in $(seq 1 60); do port_open 443 && break; sleep 0.5; done
  port_open 443 || { echo "azurite (https) did not start" >&2; exit 1; }
fi
