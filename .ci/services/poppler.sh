#!/bin/bash
# Debian poppler-utils (pdftoppm) renders PDF pages for 014's image processing service
# (thumbnails, PNG, SVG and deep-zoom tiles of PDF files), and libgdiplus for System.Drawing
# under Mono. Installs them if missing; no server to start.
set -e
export DEBIAN_FRONTEND=noninteractive
if ! command -v pdftoppm >/dev/null 2>&1 || ! dpkg -s libgdiplus >/dev/null 2>&1; then
  (apt-get install -y -qq --no-install-recommends poppler-utils libgdiplus >/dev/null 2>&1) \
    || { apt-get update -qq && apt-get install -y -qq --no-install-recommends poppler-utils libgdiplus >/dev/null; }
fi
command -v pdftoppm >/dev/null 2>&1 || { echo "pdftoppm not installed" >&2; exit 1; }
