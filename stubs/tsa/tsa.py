#!/usr/bin/env python3
"""Stand-in time-stamping authority. It listens on 127.0.0.1 at the port given, and answers each RFC 3161
request posted over HTTP with a response signed by `openssl ts -reply`, with a TSA certificate that it makes
when it starts. It runs until its process is ended. Usage: tsa.py PORT"""
import http.server
import signal
import subprocess
import sys
import tempfile

CONFIG = """[tsa]
default_tsa = tsa_config
[tsa_config]
serial = serial
signer_cert = tsa.pem
signer_key = tsa.key
signer_digest = sha256
default_policy = 1.2.3.4.1
digests = sha1, sha256, sha384, sha512
ess_cert_id_alg = sha1
"""


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        reply = subprocess.run(["openssl", "ts", "-reply", "-config", "tsa.cnf", "-queryfile", "/dev/stdin", "-out", "/dev/stdout"],
                               cwd=work, input=query, capture_output=True)
        self.send_response(200 if reply.returncode == 0 else 400)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(reply.stdout)))
        self.end_headers()
        self.wfile.write(reply.stdout)


signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
with tempfile.TemporaryDirectory() as work:
    open(f"{work}/tsa.cnf", "w").write(CONFIG)
    open(f"{work}/serial", "w").write("01\n")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "tsa.key", "-out", "tsa.pem",
                    "-days", "365", "-subj", "/CN=Stand-in TSA", "-addext", "extendedKeyUsage=critical,timeStamping"],
                   cwd=work, check=True, capture_output=True)
    http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
