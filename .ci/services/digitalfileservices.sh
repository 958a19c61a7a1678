#!/bin/bash
# Stand-in stubs/DigitalFileServices (see its ABOUT.md) on 127.0.0.1:5062 (anonymization) and 5063 (sending
# digitally), records in /tmp/dorneno-anonymization and /tmp/dorneno-senddigitally: builds it and starts it with
# mono if the ports are not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5062; then
  dotnet build stubs/DigitalFileServices/DigitalFileServices.csproj -nologo -v q >/tmp/digitalfileservices-build.log 2>&1 || { cat /tmp/digitalfileservices-build.log; exit 1; }
  rm -rf /tmp/digitalfileservices-run && cp -r stubs/DigitalFileServices/bin/Debug /tmp/digitalfileservices-run
  nohup mono /tmp/digitalfileservices-run/DigitalFileServices.exe 5062 5063 /tmp >/tmp/digitalfileservices.log 2>&1 &
  for i in $(seq 1 40); do port_open 5062 && port_open 5063 && break; sleep 0.25; done
  port_open 5063 || { echo "DigitalFileServices stand-in did not start" >&2; cat /tmp/digitalfileservices.log; exit 1; }
fi
