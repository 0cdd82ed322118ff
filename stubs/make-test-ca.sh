#!/usr/bin/env bash
# Makes the local test CA and the TLS certificate with which the stand-in servers answer for
# auth.progressbook.com, api.ed-fi.org and dl.datalink-updates.example on 127.0.0.1:443 (VendorLinkServer,
# EdFiServer, UpdateFeed), and makes the system and Mono trust the CA. Nothing here is a real certificate of
# those hosts. Idempotent; run as root.
set -euo pipefail

dir=/etc/ssl/datalink-test-ca
# Mono's HttpListener takes an https port's certificate and key from <port>.cer and <port>.pvk here.
listener="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/httplistener"
mkdir -p "$dir" "$listener"
chmod 700 "$dir"
cd "$dir"

if [ ! -f ca.key ] || ! openssl x509 -in ca.crt -noout -checkend 86400 >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DataLink test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  rm -f server.crt
fi

if [ ! -f server.crt ] || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 \
   || ! openssl x509 -in server.crt -noout -checkend 86400 >/dev/null 2>&1 \
   || ! grep -q dl.datalink-updates.example server.ext 2>/dev/null; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=auth.progressbook.com" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:auth.progressbook.com,DNS:api.ed-fi.org,DNS:dl.datalink-updates.example\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext \
    -out server.crt 2>/dev/null
fi

openssl x509 -in server.crt -outform DER -out "$listener/443.cer"
openssl rsa -in server.key -outform PVK -pvk-none -out "$listener/443.pvk" 2>/dev/null

cp ca.crt /usr/local/share/ca-certificates/datalink-test-ca.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
