#!/bin/bash
# Stand-in stubs/SmtpSink (see stubs/SmtpSink/ABOUT.md): the SMTP server of 027's mail service on
# 127.0.0.1:2525, storing each mail in /tmp/smtpsink. Builds it and starts it with mono if the port is
# not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 2525; then
  dotnet build stubs/SmtpSink/SmtpSink.csproj -nologo -v q >/tmp/smtpsink-build.log 2>&1 || { cat /tmp/smtpsink-build.log; exit 1; }
  # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
  rm -rf /tmp/smtpsink-run && cp -r stubs/SmtpSink/bin/Debug /tmp/smtpsink-run
  nohup mono /tmp/smtpsink-run/SmtpSink.exe 2525 /tmp/smtpsink >/tmp/smtpsink.log 2>&1 &
  for i in $(seq 1 40); do port_open 2525 && break; sleep 0.25; done
  port_open 2525 || { echo "SmtpSink stand-in did not start" >&2; cat /tmp/smtpsink.log; exit 1; }
fi
