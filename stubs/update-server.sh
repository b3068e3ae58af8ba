#!/usr/bin/env bash
# Stand-in for the update server: serves the files of FOLDER as https://updates.example/... on 127.0.0.1:443,
# 404 for a file it lacks, in the background. Makes a self-signed certificate for updates.example once and
# keeps it outside the checkout (cert-sync keeps the first certificate it took for a name), has Mono trust it
# and maps updates.example to 127.0.0.1 in /etc/hosts. Needs root. Usage: stubs/update-server.sh FOLDER
set -eu
folder=$(cd "${1:?usage: stubs/update-server.sh FOLDER}" && pwd)
state=$HOME/.updates.example
mkdir -p "$state"
if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example \
    -addext subjectAltName=DNS:updates.example -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$state/cert.pem"
grep -q ' updates\.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
# a server still holding the port keeps a new one from starting
if [ -f "$state/pid" ]; then kill "$(cat "$state/pid")" 2>/dev/null && sleep 1 || true; fi
python3 - "$folder" "$state" > "$state/server.log" 2>&1 <<'PY' &
import functools, http.server, ssl, sys
folder, state = sys.argv[1:]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(state + "/cert.pem", state + "/key.pem")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
PY
echo $! > "$state/pid"
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0
  sleep 0.1
done
echo "update server did not start: $(cat "$state/server.log")" >&2
exit 1
