#!/bin/bash
# Stand-in stubs/AnonymizationService (see its ABOUT.md) on 127.0.0.1:5062, records in /tmp/dorneno-anonymization:
# builds it and starts it with mono if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5062; then
  dotnet build stubs/AnonymizationService/AnonymizationService.csproj -nologo -v q >/tmp/anonymization-build.log 2>&1 || { cat /tmp/anonymization-build.log; exit 1; }
  rm -rf /tmp/anonymization-run && cp -r stubs/AnonymizationService/bin/Debug /tmp/anonymization-run
  nohup mono /tmp/anonymization-run/AnonymizationService.exe 5062 /tmp/dorneno-anonymization >/tmp/anonymization.log 2>&1 &
  for i in $(seq 1 40); do port_open 5062 && break; sleep 0.25; done
  port_open 5062 || { echo "Anonymization stand-in did not start" >&2; cat /tmp/anonymization.log; exit 1; }
fi
