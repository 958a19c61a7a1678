#!/bin/bash
# Stand-in stubs/ExchangeWebServices/Server (see stubs/ExchangeWebServices/ABOUT.md) on 127.0.0.1:5061,
# mailbox folder /tmp/dorneno-mailbox: builds it and starts it with mono if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5061; then
  dotnet build stubs/ExchangeWebServices/Server/ExchangeStandIn.csproj -nologo -v q >/tmp/exchange-build.log 2>&1 || { cat /tmp/exchange-build.log; exit 1; }
  # runs from a copy, so that a later build does not rewrite the files it has loaded
  rm -rf /tmp/exchange-run && cp -r stubs/ExchangeWebServices/Server/bin/Debug /tmp/exchange-run
  mkdir -p /tmp/dorneno-mailbox
  nohup mono /tmp/exchange-run/ExchangeStandIn.exe 5061 /tmp/dorneno-mailbox >/tmp/exchange.log 2>&1 &
  for i in $(seq 1 40); do port_open 5061 && break; sleep 0.25; done
  port_open 5061 || { echo "Exchange stand-in did not start" >&2; cat /tmp/exchange.log; exit 1; }
fi
