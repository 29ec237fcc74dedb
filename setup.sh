#!/usr/bin/env bash
# Installs what the build, the tests and the programs need on Debian. Safe to run again.
set -euo pipefail

packages="mono-complete libgdiplus xvfb xdotool"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
fc-cache >/dev/null 2>&1 || true

# Guest3's service host names point at the local stand-ins (stubs/Servers).
for h in pc.service.example pc.portal.example gateway.service.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
