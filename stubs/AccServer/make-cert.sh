#!/usr/bin/env bash
# Makes the self-signed certificate the server stand-in listens with (localhost and 127.0.0.1) and
# adds it to this machine's trusted certificates. Kept when already there.
set -euo pipefail
crt=/usr/local/share/ca-certificates/accserver-localhost.crt
key=/etc/ssl/private/accserver-localhost.key
if [ -s "$crt" ] && [ -s "$key" ]; then exit 0; fi
mkdir -p "$(dirname "$crt")" "$(dirname "$key")"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$key" -out "$crt" 2>/dev/null
chmod 600 "$key"
update-ca-certificates >/dev/null
