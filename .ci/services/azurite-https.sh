#!/bin/bash
# azurite reachable the way PublicQueueReceiver (008) builds its endpoint, https://<account>.queue.<suffix>:
# the Post example's set-up script (host name, test CA, azurite queue on https 127.0.0.1:443).
set -e
cd "$(dirname "$0")/../.."
bash examples/data/postqueue/setup.sh
