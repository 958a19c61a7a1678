#!/bin/bash
# Stand-in stubs/NrcApi (ZGW notification API and its token service, see stubs/NrcApi/ABOUT.md) on
# 127.0.0.1:5051: builds it and starts it with mono if the port is not already open. Notifications are
# recorded in /tmp/nrcapi-notifications.jsonl.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5051; then
  dotnet build stubs/NrcApi/NrcApi.csproj -nologo -v q >/tmp/nrcapi-build.log 2>&1 || { cat /tmp/nrcapi-build.log; exit 1; }
  # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
  rm -rf /tmp/nrcapi-run && cp -r stubs/NrcApi/bin/Debug /tmp/nrcapi-run
  nohup mono /tmp/nrcapi-run/NrcApi.exe 5051 /tmp/nrcapi-notifications.jsonl >/tmp/nrcapi.log 2>&1 &
  for i in $(seq 1 40); do port_open 5051 && break; sleep 0.25; done
  port_open 5051 || { echo "NrcApi stand-in did not start" >&2; cat /tmp/nrcapi.log; exit 1; }
fi
