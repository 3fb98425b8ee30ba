#!/usr/bin/env bash
# Stand-in for the remote HTTPS service: serves FOLDER on 127.0.0.1:PORT with python3's http.server
# over TLS, with a self-signed certificate for localhost and service.current.example.com made here
# with openssl when stubs/cert.pem is missing. Usage: stubs/service.sh FOLDER PORT
set -e
stubs=$(dirname "$0")
[ -f "$stubs/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
  -addext subjectAltName=DNS:localhost,DNS:service.current.example.com \
  -keyout "$stubs/key.pem" -out "$stubs/cert.pem" 2>/dev/null
exec python3 -c '
import functools, http.server, ssl, sys
folder, port, stubs = sys.argv[1:]
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)),
    functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(stubs + "/cert.pem", stubs + "/key.pem")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
' "$1" "$2" "$stubs"
