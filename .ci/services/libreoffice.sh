#!/bin/bash
# Debian LibreOffice headless for the conversion to PDF of 019_DFPPdf (DFPPDF.DornenoFilePrinter,
# also used by 012 and 025). Installs it if missing; no server to start (each conversion runs
# `libreoffice --headless --convert-to pdf`).
set -e
export DEBIAN_FRONTEND=noninteractive
if ! command -v libreoffice >/dev/null 2>&1 || ! dpkg -s libreoffice-writer-nogui libreoffice-calc-nogui >/dev/null 2>&1; then
  (apt-get install -y -qq --no-install-recommends libreoffice-writer-nogui libreoffice-calc-nogui fonts-dejavu-core >/dev/null 2>&1) \
    || { apt-get update -qq && apt-get install -y -qq --no-install-recommends libreoffice-writer-nogui libreoffice-calc-nogui fonts-dejavu-core >/dev/null; }
fi
command -v libreoffice >/dev/null 2>&1 || { echo "libreoffice not installed" >&2; exit 1; }
