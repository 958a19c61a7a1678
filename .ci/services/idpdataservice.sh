#!/bin/bash
# Stand-in stubs/IdpDataService (see stubs/IdpDataService/ABOUT.md) on 127.0.0.1:5042: the identity
# provider's OData data service for 010. Builds it and starts it with mono if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5042; then
  dotnet build stubs/IdpDataService/IdpDataService.csproj -nologo -v q >/tmp/idpdataservice-build.log 2>&1 || { cat /tmp/idpdataservice-build.log; exit 1; }
  # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
  rm -rf /tmp/idpdataservice-run && cp -r stubs/IdpDataService/bin/Debug /tmp/idpdataservice-run
  nohup mono /tmp/idpdataservice-run/IdpDataService.exe 5042 >/tmp/idpdataservice.log 2>&1 &
  for i in $(seq 1 40); do port_open 5042 && break; sleep 0.25; done
  port_open 5042 || { echo "IdpDataService stand-in did not start" >&2; cat /tmp/idpdataservice.log; exit 1; }
fi
