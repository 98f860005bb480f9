#!/usr/bin/env bash
# Stand-in for the care service's web server, not part of the program: makes the self-signed
# localhost certificate for stubs/Server (zertifikat/cert.pem, key.pem; renewed after 20 days) and
# zertifikat/vertrauen.pem = the system CA bundle plus cert.pem, for SSL_CERT_FILE in test runs.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p zertifikat
cd zertifikat
if [ ! -f cert.pem ] || [ ! -f key.pem ] || [ -n "$(find cert.pem -mmin +28800)" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout key.pem -out cert.pem -days 30 2>/dev/null
fi
{
  if [ -f /etc/ssl/certs/ca-certificates.crt ]; then cat /etc/ssl/certs/ca-certificates.crt; fi
  cat cert.pem
} > vertrauen.pem
