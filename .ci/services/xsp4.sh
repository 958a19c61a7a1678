#!/bin/bash
# The ASP.NET site of site/ (024's admin page guard, 029's precompiled pages and web resources,
# 009's session store, 010's Html helpers) on 127.0.0.1, port DORNENO_SITE_PORT (default 5044).
# Installs mono-xsp4 if missing (DESIGN) — but Debian's xsp4 4.2 does not start on Debian's Mono 6.8
# (TypeLoadException: Mono.Security.Protocol.Tls.PrivateKeySelectionCallback, removed from Mono.Security),
# so the site is served by site/host (DornenoSiteHost.exe: System.Web's ApplicationHost behind an
# HttpListener). Builds the site, gives the site's user admin its admin level in the test database,
# and starts the host if the port is not already open. Needs mariadb.sh first (it runs before this).
set -e
cd "$(dirname "$0")/../.."
export DEBIAN_FRONTEND=noninteractive
PORT="${DORNENO_SITE_PORT:-5044}"
port_open() { (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; }
if ! command -v xsp4 >/dev/null 2>&1; then
  apt-get update -qq && apt-get install -y -qq mono-xsp4 >/dev/null
fi
# user admin is an administrator (level FULL); user clerk is none
mysql -uroot dorneno_test -e "INSERT IGNORE INTO USER_VAR (USER_KEY, SESSION_VARIABLE, SESSION_VALUE) VALUES ('admin', 'ADMINLEVEL', 'FULL')"
if ! port_open "$PORT"; then
  { dotnet build site/DornenoAdminSite.csproj -nologo -v q && dotnet build site/host/DornenoSiteHost.csproj -nologo -v q; } >/tmp/xsp4-site-build.log 2>&1 || { cat /tmp/xsp4-site-build.log; exit 1; }
  # runs from a copy, so that a later build does not rewrite the files it has loaded
  rm -rf /tmp/xsp4-site-run && mkdir -p /tmp/xsp4-site-run
  cp -r site/web.config site/*.aspx site/scripts site/bin /tmp/xsp4-site-run/
  (cd /tmp/xsp4-site-run && MONO_IOMAP=all nohup mono bin/DornenoSiteHost.exe "$PORT" /tmp/xsp4-site-run >/tmp/xsp4-site.log 2>&1 &)
  for i in $(seq 1 60); do port_open "$PORT" && break; sleep 0.5; done
  port_open "$PORT" || { echo "the site did not start" >&2; cat /tmp/xsp4-site.log; exit 1; }
fi
