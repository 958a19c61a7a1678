#!/bin/bash
# Stand-in stubs/PostApi (see stubs/PostApi/ABOUT.md) on 127.0.0.1:5036: builds it and starts it with mono
# if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5036; then
  dotnet build stubs/PostApi/PostApi.csproj -nologo -v q >/tmp/postapi-build.log 2>&1 || { cat /tmp/postapi-build.log; exit 1; }
  # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
  rm -rf /tmp/postapi-run && cp -r stubs/PostApi/bin/Debug /tmp/postapi-run
  nohup mono /tmp/postapi-run/PostApi.exe 5036 >/tmp/postapi.log 2>&1 &
  for i in $(seq 1 40); do port_open 5036 && break; sleep 0.25; done
  port_open 5036 || { echo "PostApi stand-in did not start" >&2; cat /tmp/postapi.log; exit 1; }
fi
