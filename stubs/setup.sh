#!/usr/bin/env bash
# Setup for running and testing the agent here: Mono, Xvfb and xdotool, CUPS with cups-pdf's virtual printer
# "PDF" as the default printer, and the ERP stand-in's self-signed certificate for localhost, trusted by Mono.
set -e
here=$(cd "$(dirname "$0")" && pwd)
need=(mono-devel libgdiplus xvfb xauth xdotool cups cups-client printer-driver-cups-pdf ca-certificates-mono openssl)
if ! dpkg -s "${need[@]}" >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
mkdir -p "$here/erp"
if [ ! -f "$here/erp/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$here/erp/key.pem" -out "$here/erp/cert.pem" 2>/dev/null
fi
# Mono's BTLS store names a certificate by its subject's hash: drop an older localhost certificate first,
# or cert-sync removes the new one along with it.
rm -f ~/.config/.mono/new-certs/Trust/"$(openssl x509 -in "$here/erp/cert.pem" -noout -subject_hash)".*
cert-sync --user "$here/erp/cert.pem" >/dev/null
# lpstat -r exits 0 either way, and a killed cupsd may linger as a zombie: read what the scheduler says.
running() { LC_ALL=C lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
running || cupsd
for i in $(seq 20); do running && break; sleep 0.5; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpadmin -d PDF
