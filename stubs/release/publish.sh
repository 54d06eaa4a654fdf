#!/usr/bin/env bash
# Stand-in for the vendor's release host (https://releases.vendor.example): builds a version's
# setup with its payload (stubs/payload.sh), signs it (sign.sh), publishes it under
# /sim-kit/releases/ with stable.json (schemaVersion 1, version, url, sha256 and size of the
# file), maps releases.vendor.example to this machine in /etc/hosts and serves it over HTTPS on
# 443, replacing an earlier server. Usage: publish.sh <x.y.z>
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
version=${1:?usage: publish.sh <x.y.z>}
setup=$(bash "$here/../payload.sh" "$version")
www="$here/../out/release"
releases="$www/sim-kit/releases"
name="ZALSALIO-Sim-Kit-$version-Setup.exe"
mkdir -p "$releases"
cp "$setup" "$releases/$name"
bash "$here/sign.sh" "$releases/$name"
rm -f "$releases/$name.bak"
python3 - "$releases" "$name" "$version" <<'PY'
import hashlib, json, os, sys
releases, name, version = sys.argv[1:]
data = open(os.path.join(releases, name), "rb").read()
json.dump({"schemaVersion": 1, "version": version, "url": "https://releases.vendor.example/sim-kit/releases/" + name,
           "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}, open(os.path.join(releases, "stable.json"), "w"))
PY
grep -q "releases.vendor.example" /etc/hosts || echo "127.0.0.1 releases.vendor.example" >> /etc/hosts
# An earlier server is the python3 whose last argument is the key folder.
pkill -f '\.simkit-release$' && sleep 0.5 || true
nohup python3 - "$www" "$HOME/.simkit-release" >"$www/server.log" 2>&1 <<'PY' &
import functools, http.server, os, ssl, sys
www, keys = sys.argv[1:]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(keys, "tls.pem"), os.path.join(keys, "tls.key"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=www))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
PY
server=$!
for _ in $(seq 50); do curl -sf https://releases.vendor.example/sim-kit/releases/stable.json >/dev/null && break; sleep 0.1; done
kill -0 "$server"
curl -sf https://releases.vendor.example/sim-kit/releases/stable.json
