#!/bin/bash
# Stand-in stubs/SigningService (see stubs/SigningService/ABOUT.md) on 127.0.0.1:5046, data in
# /tmp/signingservice: builds it and starts it with mono if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5046; then
  dotnet build stubs/SigningService/SigningService.csproj -nologo -v q >/tmp/signingservice-build.log 2>&1 || { cat /tmp/signingservice-build.log; exit 1; }
  # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
  rm -rf /tmp/signingservice-run && cp -r stubs/SigningService/bin/Debug /tmp/signingservice-run
  mkdir -p /tmp/signingservice
  nohup mono /tmp/signingservice-run/SigningService.exe 5046 /tmp/signingservice >/tmp/signingservice.log 2>&1 &
  for i in $(seq 1 40); do port_open 5046 && break; sleep 0.25; done
  port_open 5046 || { echo "SigningService stand-in did not start" >&2; cat /tmp/signingservice.log; exit 1; }
fi
