#!/bin/bash
# Stand-in stubs/SendDigitallyService (see its ABOUT.md) on 127.0.0.1:5063, records in /tmp/dorneno-senddigitally:
# builds it and starts it with mono if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5063; then
  dotnet build stubs/SendDigitallyService/SendDigitallyService.csproj -nologo -v q >/tmp/senddigitally-build.log 2>&1 || { cat /tmp/senddigitally-build.log; exit 1; }
  rm -rf /tmp/senddigitally-run && cp -r stubs/SendDigitallyService/bin/Debug /tmp/senddigitally-run
  nohup mono /tmp/senddigitally-run/SendDigitallyService.exe 5063 /tmp/dorneno-senddigitally >/tmp/senddigitally.log 2>&1 &
  for i in $(seq 1 40); do port_open 5063 && break; sleep 0.25; done
  port_open 5063 || { echo "SendDigitally stand-in did not start" >&2; cat /tmp/senddigitally.log; exit 1; }
fi
