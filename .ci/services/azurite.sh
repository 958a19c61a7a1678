#!/bin/bash
# Azure Storage emulator (npm azurite) on 127.0.0.1: blob 10000, queue 10001, table 10002.
# Installs it if missing and starts it if its queue port is not already open.
set -e
if ! command -v azurite >/dev/null 2>&1; then
  npm install -g --silent --no-audit --no-fund azurite@3.37.0 >/dev/null 2>&1
fi
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 10001; then
  mkdir -p /tmp/azurite
  nohup azurite --silent --disableTelemetry --skipApiVersionCheck --location /tmp/azurite \
    --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 >/tmp/azurite/azurite.log 2>&1 &
  for i in $(seq 1 60); do port_open 10001 && break; sleep 0.5; done
  port_open 10001 || { echo "azurite did not start" >&2; exit 1; }
fi
