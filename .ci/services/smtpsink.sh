#!/bin/bash
# Stand-in stubs/SmtpSink (see stubs/SmtpSink/ABOUT.md), two of them: the SMTP server of 027's mail service on
# 127.0.0.1:2525, storing each mail in /tmp/smtpsink, and that of the audit-log monitor's warning mail (012, J23,
# setting ALMSMTPSERVER) on 127.0.0.1:2561, storing in /tmp/dorneno-smtp. Builds it and starts each with mono if
# its port is not already open.
set -e
cd "$(dirname "$0")/../.."
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 2525 || ! port_open 2561; then
  if [ ! -e /tmp/smtpsink-run/SmtpSink.exe ]; then
    dotnet build stubs/SmtpSink/SmtpSink.csproj -nologo -v q >/tmp/smtpsink-build.log 2>&1 || { cat /tmp/smtpsink-build.log; exit 1; }
    # runs from a copy, so that a later build of the solution does not rewrite the files it has loaded
    rm -rf /tmp/smtpsink-run && cp -r stubs/SmtpSink/bin/Debug /tmp/smtpsink-run
  fi
  for sink in "2525 /tmp/smtpsink" "2561 /tmp/dorneno-smtp"; do
    set -- $sink
    port_open $1 || nohup mono /tmp/smtpsink-run/SmtpSink.exe $1 $2 >/tmp/smtpsink-$1.log 2>&1 &
  done
  for i in $(seq 1 40); do port_open 2525 && port_open 2561 && break; sleep 0.25; done
  port_open 2525 && port_open 2561 || { echo "SmtpSink stand-in did not start" >&2; cat /tmp/smtpsink-*.log; exit 1; }
fi
