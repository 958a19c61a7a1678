#!/bin/bash
# SMTP sink for the audit-log monitor's warning mail (012, J23): Python's standard smtpd on 127.0.0.1:2561,
# every message received written as a file /tmp/dorneno-smtp/<n>.eml. Starts it if the port is not open.
set -e
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! port_open 2561; then
  mkdir -p /tmp/dorneno-smtp
  nohup python3 -W ignore -c '
import asyncore, smtpd, os, time
class Sink(smtpd.SMTPServer):
    def process_message(self, peer, mailfrom, rcpttos, data, **kw):
        name = "/tmp/dorneno-smtp/%d-%d.eml" % (time.time() * 1000, os.getpid())
        with open(name, "wb") as f:
            f.write(("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (mailfrom, ", ".join(rcpttos))).encode())
            f.write(data if isinstance(data, bytes) else data.encode())
Sink(("127.0.0.1", 2561), None, decode_data=False)
asyncore.loop()
' >/tmp/smtp-sink.log 2>&1 &
  for i in $(seq 1 40); do port_open 2561 && break; sleep 0.25; done
  port_open 2561 || { echo "SMTP sink did not start" >&2; cat /tmp/smtp-sink.log; exit 1; }
fi
