#!/usr/bin/env python3
"""Stand-in for the gather server, https://{gatherServerURL}: the cloud service's HTTPS front that the
Uploader, UploadLib, the Request Server and the settings window call. HTTPS on localhost at a port of its
choosing (written to DIR/gather.port), with the certificate DIR/server.pem made by start.sh. Only the routes
the code calls:
  POST /s/devices/certificate {Id, Password, SerialNo}: 200 {PrivateKey, Certification, EndPoint} made by
       openssl for SerialNo and signed by the stand-in CA when Id and Password match; else 401.
  POST /s/presigned, /s/nvram/presigned {Key}: 200 {"url": ...}, a URL here where a PUT stores the body as
       DIR/uploads/{Key} and answers 200.
  POST /s/devices/statuses/event: 200 and the body appended to DIR/events.jsonl when it is JSON with
       Header.SendDateTime; 400 otherwise.
  GET  /s/devices/statuses: 200.
"""
import argparse, json, os, ssl, subprocess, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote

args = argparse.ArgumentParser()
args.add_argument("--dir", required=True)
args.add_argument("--sign-id", required=True)
args.add_argument("--sign-password", required=True)
args = args.parse_args()
lock = threading.Lock()


def device_certificate(serial):
    with tempfile.TemporaryDirectory() as tmp:
        key, csr, crt = (os.path.join(tmp, n) for n in ("key.pem", "csr.pem", "crt.pem"))
        subprocess.run(["openssl", "req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", csr,
                        "-subj", "/CN=" + serial], check=True, capture_output=True)
        subprocess.run(["openssl", "x509", "-req", "-in", csr, "-CA", os.path.join(args.dir, "ca.pem"),
                        "-CAkey", os.path.join(args.dir, "ca.key"), "-CAcreateserial", "-days", "365", "-out", crt],
                       check=True, capture_output=True)
        return open(key).read(), open(crt).read()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=b""):
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        self.answer(200 if self.path == "/s/devices/statuses" else 404)

    def do_POST(self):
        data = self.body()
        try:
            request = json.loads(data)
        except ValueError:
            request = None
        if self.path == "/s/devices/certificate":
            if not isinstance(request, dict) or (request.get("Id"), request.get("Password")) != (args.sign_id, args.sign_password):
                return self.answer(401)
            key, crt = device_certificate(request["SerialNo"])
            self.answer(200, json.dumps({"PrivateKey": key, "Certification": crt, "EndPoint": "localhost"}).encode())
        elif self.path in ("/s/presigned", "/s/nvram/presigned"):
            if not isinstance(request, dict) or not request.get("Key"):
                return self.answer(400)
            url = "https://localhost:%d/upload/%s" % (self.server.server_port, quote(request["Key"]))
            self.answer(200, json.dumps({"url": url}).encode())
        elif self.path == "/s/devices/statuses/event":
            if not isinstance(request, dict) or not isinstance(request.get("Header"), dict) or "SendDateTime" not in request["Header"]:
                return self.answer(400)
            with lock, open(os.path.join(args.dir, "events.jsonl"), "a") as f:
                f.write(json.dumps(request) + "\n")
            self.answer(200)
        else:
            self.answer(404)

    def do_PUT(self):
        key = unquote(self.path[len("/upload/"):])
        if not self.path.startswith("/upload/") or not key or ".." in key.split("/"):
            return self.answer(400)
        path = os.path.join(args.dir, "uploads", key)
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(self.body())
        self.answer(200)


server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(args.dir, "server.pem"), os.path.join(args.dir, "server.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
with open(os.path.join(args.dir, "gather.port"), "w") as f:
    f.write(str(server.server_port))
server.serve_forever()
