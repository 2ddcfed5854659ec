#!/usr/bin/env python3
# Stand-in for the station's web server behind https://radio.station.example/: serves this folder
# (index.html is the player page) over HTTPS on 127.0.0.1, port from the argument (8443 by default),
# with a throwaway self-signed certificate made at start.
import functools, http.server, os, ssl, subprocess, sys, tempfile

here = os.path.dirname(os.path.abspath(__file__))
port = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
folder = tempfile.mkdtemp()
key, cert = folder + "/key.pem", folder + "/cert.pem"
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=radio.station.example",
                "-keyout", key, "-out", cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=here))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
