#!/bin/bash
# Stand-in stubs/BagApi (see stubs/BagApi/ABOUT.md) on 127.0.0.1:5035: builds it and starts it with mono
# if the port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 5035; then
  dotnet build stubs/BagApi/BagApi.csproj -nologo -v q >/tmp/bagapi-build.log 2>&1 || { cat /tmp/bagapi-build.log; exit 1; }
  # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
  rm -rf /tmp/bagapi-run && cp -r stubs/BagApi/bin/Debug /tmp/bagapi-run
  nohup mono /tmp/bagapi-run/BagApi.exe 5035 >/tmp/bagapi.log 2>&1 &
  for i in $(seq 1 40); do port_open 5035 && break; sleep 0.25; done
  port_open 5035 || { echo "BagApi stand-in did not start" >&2; cat /tmp/bagapi.log; exit 1; }
fi
