#!/usr/bin/env bash
# Stand-in for the vendor's code signing and its certificate authority: makes, once per machine
# and never committed, a stand-in CA, a code-signing certificate whose simple name is
# "ZALSALIO Sim Kit" and a TLS certificate for releases.vendor.example, trusts the CA for Mono's
# X509Chain and HttpClient, and signs the given setup (Authenticode, Mono's signcode).
# Usage: sign.sh <setup.exe>. Keys live in ~/.simkit-release.
set -euo pipefail
setup=${1:?usage: sign.sh <setup.exe>}
keys="$HOME/.simkit-release"
mkdir -p "$keys"
cd "$keys"
if [ ! -f ca.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZALSALIO Sim Kit Stand-in Root" \
    -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=ZALSALIO Sim Kit" -keyout sign.key -out sign.csr 2>/dev/null
  printf 'basicConstraints=CA:false\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n' > sign.ext
  openssl x509 -req -in sign.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile sign.ext -out sign.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=releases.vendor.example" -keyout tls.key -out tls.csr 2>/dev/null
  printf 'basicConstraints=CA:false\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:releases.vendor.example\n' > tls.ext
  openssl x509 -req -in tls.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile tls.ext -out tls.pem 2>/dev/null
  openssl x509 -in ca.pem -outform DER -out ca.cer
  openssl x509 -in sign.pem -outform DER -out sign.cer
  openssl rsa -in sign.key -outform PVK -pvk-none -out sign.pvk 2>/dev/null
  cert2spc sign.cer sign.spc >/dev/null
fi
if [ ! -f /usr/local/share/ca-certificates/zalsalio-sim-kit-stand-in.crt ] || ! cmp -s ca.pem /usr/local/share/ca-certificates/zalsalio-sim-kit-stand-in.crt; then
  cp ca.pem /usr/local/share/ca-certificates/zalsalio-sim-kit-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
certmgr -add -c Trust ca.cer >/dev/null
signcode -spc sign.spc -v sign.pvk -a sha256 -\$ commercial -n "ZALSALIO Sim Kit" "$setup" >/dev/null
