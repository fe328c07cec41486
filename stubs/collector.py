#!/usr/bin/env python3
"""Stand-in for the teacher's console (the collector): sends one UDP command to
the student agent, prints the reply, and does the TCP/HTTP transfer after a READY reply.

Usage: python3 stubs/collector.py [--host H] [--key K] [--file F] [--out O] [--plain] COMMAND
"""
import argparse, hashlib, hmac, socket, sys, time, urllib.error, urllib.request

UDP_PORT = 45001
DISCOVER = "SMARTCLASS_STUDENT_DISCOVER_V1_LANRIBEX"
SEP = "\u00a7"
UPLOADS = {"SMARTCLASS_STUDENT_UPDATE_READY": 45002,
           "SMARTCLASS_STUDENT_CLIENT_UPDATE_READY": 45004,
           "SMARTCLASS_STUDENT_FILE_SEND_READY": 45006}


def connect(host, port):
    deadline = time.monotonic() + 5
    while True:
        try:
            return socket.create_connection((host, port), timeout=30)
        except ConnectionRefusedError:
            if time.monotonic() >= deadline:
                raise
            time.sleep(0.1)


def need(path, opt):
    if not path:
        sys.exit("error: %s is required for this transfer" % opt)
    return path


def upload(host, port, path):
    data = open(need(path, "--file"), "rb").read()
    with connect(host, port) as s:
        s.sendall(data)
        s.shutdown(socket.SHUT_WR)
        while s.recv(65536):
            pass
    print("UPLOADED %d bytes to port %d" % (len(data), port))


def download(host, port, path):
    need(path, "--out")
    chunks = []
    with connect(host, port) as s:
        while True:
            b = s.recv(65536)
            if not b:
                break
            chunks.append(b)
    data = b"".join(chunks)
    with open(path, "wb") as f:
        f.write(data)
    print("DOWNLOADED %d bytes to %s" % (len(data), path))


def http_put(host, path):
    data = open(need(path, "--file"), "rb").read()
    req = urllib.request.Request("http://%s:45003/" % host, data=data, method="PUT")
    deadline = time.monotonic() + 5
    while True:
        try:
            with urllib.request.urlopen(req, timeout=300) as r:
                status = r.status
            break
        except urllib.error.HTTPError as e:
            status = e.code
            break
        except urllib.error.URLError as e:
            if not isinstance(e.reason, ConnectionRefusedError) or time.monotonic() >= deadline:
                raise
            time.sleep(0.1)
    print("UPLOADED %d bytes to port 45003, HTTP %d" % (len(data), status))


def main():
    ap = argparse.ArgumentParser(description="Stand-in teacher console (collector).")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--key", default="", help="HMAC key (UTF-8)")
    ap.add_argument("--file", help="file to upload after a READY reply")
    ap.add_argument("--out", help="where to save a download (logs)")
    ap.add_argument("--plain", action="store_true", help="send without the HMAC envelope")
    ap.add_argument("command")
    a = ap.parse_args()

    cmd = a.command
    if cmd != DISCOVER and not a.plain:
        mac = hmac.new(a.key.encode("utf-8"), cmd.encode("utf-8"), hashlib.sha256).hexdigest()
        cmd = SEP.join(("SMARTCLASS_HMAC_V1", mac, cmd))

    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as u:
        u.settimeout(5)
        u.sendto(cmd.encode("utf-8"), (a.host, UDP_PORT))
        try:
            data, _ = u.recvfrom(65535)
        except socket.timeout:
            print("NO REPLY")
            return 1
    reply = data.decode("utf-8", "replace")
    print(reply)

    r = reply.strip()
    if r in UPLOADS:
        upload(a.host, UPLOADS[r], a.file)
    elif r == "SMARTCLASS_STUDENT_TV_INSTALL_READY":
        http_put(a.host, a.file)
    elif r == "SMARTCLASS_STUDENT_LOGS_READY":
        download(a.host, 45005, a.out)
    return 0


if __name__ == "__main__":
    sys.exit(main())
