#!/usr/bin/env python3
"""Stand-in for the app's update server (the host in UpdateManager.BaseUrl) and for the network path to it.

It serves over HTTPS /updates/engine.json, /updates/app.json, the engine zip packed at start from
--package with --version, and every file in --files (setup.exe, hosts, ipset-service.txt) under
/updates/. Sizes and SHA-256 values in the JSON are computed from the served bytes. It is also an
HTTP proxy: CONNECT to the update host is tunnelled to its own TLS endpoint, other hosts are
refused. Its certificate is made at start and written to --cert, or to a temporary folder. The
first output line gives the proxy address and the certificate file, for HTTPS_PROXY and
SSL_CERT_FILE.
"""
import argparse, hashlib, http.server, io, json, os, select, socket, ssl, subprocess, sys, tempfile, threading, zipfile

HOST = "updates.example"
parser = argparse.ArgumentParser()
parser.add_argument("--package", required=True)
parser.add_argument("--version", required=True)
parser.add_argument("--app-version", default="1.0.0")
parser.add_argument("--files", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-files"))
parser.add_argument("--port", type=int, default=0)
parser.add_argument("--cert")
args = parser.parse_args()

zipped = io.BytesIO()
with zipfile.ZipFile(zipped, "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, names in os.walk(args.package):
        for name in names:
            path = os.path.join(folder, name)
            archive.write(path, os.path.join("engine", os.path.relpath(path, args.package)))
served = {"/updates/engine.zip": zipped.getvalue()}
for name in os.listdir(args.files):
    with open(os.path.join(args.files, name), "rb") as f:
        served["/updates/" + name] = f.read()
def release(version, path):
    body = served[path]
    return json.dumps({"version": version, "url": f"https://{HOST}{path}", "sha256": hashlib.sha256(body).hexdigest(), "size": len(body)}).encode()
served["/updates/engine.json"] = release(args.version, "/updates/engine.zip")
served["/updates/app.json"] = release(args.app_version, "/updates/setup.exe")

class Files(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = served.get(self.path)
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")
    def log_message(self, *_): pass

folder = tempfile.mkdtemp()
cert, key = args.cert or os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", key, "-out", cert,
                "-subj", "/CN=" + HOST, "-addext", "subjectAltName=DNS:" + HOST], check=True, capture_output=True)
tls = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Files)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
tls.socket = context.wrap_socket(tls.socket, server_side=True)
threading.Thread(target=tls.serve_forever, daemon=True).start()

class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path.rsplit(":", 1)[0] != HOST:
            self.send_error(403, "Only the update host is reachable")
            return
        upstream = socket.create_connection(tls.server_address)
        self.send_response(200, "Connection established")
        self.end_headers()
        sockets = [self.connection, upstream]
        while True:
            readable, _, _ = select.select(sockets, [], [], 30)
            if not readable: break
            for s in readable:
                data = s.recv(65536)
                if not data:
                    upstream.close()
                    return
                (upstream if s is self.connection else self.connection).sendall(data)
        upstream.close()
    def do_GET(self): self.send_error(403, "Only CONNECT to the update host is served")
    def log_message(self, *_): pass

proxy = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Proxy)
print(f"http://127.0.0.1:{proxy.server_address[1]} {cert}", flush=True)
proxy.serve_forever()
