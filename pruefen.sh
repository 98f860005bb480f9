#!/usr/bin/env bash
# Baut alles und führt die Tests aus. Die Tests gegen den Ersatz-Server (stubs/Server) brauchen
# dessen localhost-Zertifikat; SSL_CERT_FILE lässt das Programm ihm vertrauen.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/Server/zertifikat.sh
dotnet build PflegeApp.slnx
SSL_CERT_FILE="$PWD/stubs/Server/zertifikat/vertrauen.pem" dotnet test PflegeApp.slnx --no-build
