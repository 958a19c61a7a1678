#!/bin/bash
# Stand-in stubs/ZtcService (ZTC case-type catalogue SOAP service, see stubs/ZtcService/ABOUT.md) on
# 127.0.0.1:5071: builds it and starts it with mono if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5071; then
  dotnet build stubs/ZtcService/ZtcService.csproj -nologo -v q >/tmp/ztc-build.log 2>&1 || { cat /tmp/ztc-build.log; exit 1; }
  # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
  rm -rf /tmp/ztc-run && cp -r stubs/ZtcService/bin/Debug /tmp/ztc-run
  nohup mono /tmp/ztc-run/ZtcService.exe 5071 >/tmp/ztc.log 2>&1 &
  for i in $(seq 1 40); do port_open 5071 && break; sleep 0.25; done
  port_open 5071 || { echo "ZtcService stand-in did not start" >&2; cat /tmp/ztc.log; exit 1; }
fi
