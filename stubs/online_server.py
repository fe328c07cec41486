#!/usr/bin/env python3
"""Stand-in for the online check-in server the student agent reports to over HTTPS.

Usage: python3 stubs/online_server.py --port P --key APIKEY [--dir WORKDIR]
                                     [--update-file F --update-version V] [--gap MINUTES]
"""
import argparse, hashlib, json, os, secrets, signal, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser(description="Stand-in online check-in server.")
ap.add_argument("--port", type=int, required=True)
ap.add_argument("--key", required=True, help="API key expected in X-SC-Key")
ap.add_argument("--dir", default="./online-server")
ap.add_argument("--update-file")
ap.add_argument("--update-version")
ap.add_argument("--gap", type=int, default=5, help="restart_checkin_gap_minutes")
A = ap.parse_args()
if bool(A.update_file) != bool(A.update_version):
    ap.error("--update-file and --update-version go together")

os.makedirs(A.dir, exist_ok=True)
CERT, KEY = os.path.join(A.dir, "cert.pem"), os.path.join(A.dir, "key.pem")
LOG = os.path.join(A.dir, "checkins.log")
# A subject of its own: Mono's store files certificates by subject, and cert-sync drops those
# that are not in the list it is given.
if not (os.path.exists(CERT) and os.path.exists(KEY)):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes",
                    "-keyout", KEY, "-out", CERT, "-days", "365", "-subj", "/CN=localhost/O=stand-in " + secrets.token_hex(4),
                    "-addext", "subjectAltName=DNS:localhost"], check=True, stderr=subprocess.DEVNULL)
try:
    subprocess.run(["cert-sync", "--user", CERT], check=False)
except FileNotFoundError:
    print("warning: cert-sync not found; Mono may not trust %s" % CERT, file=sys.stderr)

UPDATE = None
if A.update_file:
    blob = open(A.update_file, "rb").read()
    NAME = os.path.basename(A.update_file)
    UPDATE = {"version": A.update_version,
              "url": "https://localhost:%d/download/%s" % (A.port, NAME),
              "checksum_sha256": hashlib.sha256(blob).hexdigest(),
              "force_reinstall": False}
TOKENS, LOCK = set(), threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send(self, code, body, ctype="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def key_ok(self):
        return self.headers.get("X-SC-Key") == A.key

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        token = self.headers.get("X-SC-Token")
        with LOCK:
            known = token in TOKENS
        if not self.key_ok() or (token and not known):
            return self.send(401, {})
        try:
            info = json.loads(body.decode("utf-8"))
        except ValueError:
            return self.send(400, {})
        if not token:
            token = secrets.token_hex(16)
            with LOCK:
                TOKENS.add(token)
        with LOCK, open(LOG, "a", encoding="utf-8") as f:
            f.write(json.dumps(info, ensure_ascii=False) + "\n")
        g = info.get if isinstance(info, dict) else (lambda k: None)
        print("CHECKIN agent_id=%s reason=%s update_result=%s"
              % (g("agent_id"), g("reason"), g("update_result")), flush=True)
        reply = {"agent_token": token, "restart_checkin_gap_minutes": A.gap}
        if UPDATE:
            reply["agent_update"] = UPDATE
        self.send(200, reply)

    def do_GET(self):
        if not self.key_ok():
            return self.send(401, {})
        if not UPDATE or self.path.split("?")[0] != "/download/" + NAME:
            return self.send(404, {})
        self.send(200, blob, "application/octet-stream")


ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(CERT, KEY)
srv = ThreadingHTTPServer(("127.0.0.1", A.port), Handler)
srv.daemon_threads = True
srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
signal.signal(signal.SIGINT, signal.default_int_handler)
print("online server on https://localhost:%d/ (dir %s)" % (A.port, A.dir), flush=True)
try:
    srv.serve_forever()
except (KeyboardInterrupt, SystemExit):
    pass
finally:
    srv.server_close()
