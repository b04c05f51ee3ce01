#!/usr/bin/env python3
"""Stand-in for the ERP's OData server: HTTPS on localhost, a file store keyed by OData path.

GET / answers 200 to anyone; any other request without a Cookie header gets 401. A GET of a path returns
the bytes stored for that path under the data folder (404 when none); a PATCH stores the request body for
that path (204). A GET on DocumentHome.svc whose last segment is a function call answers
{"value": the text stored for that path, or null}.
Usage: erp_server.py [port] (default 8443); the certificate is stubs/erp/cert.pem, made by stubs/setup.sh."""
import json, os, re, ssl, sys
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "erp", "data")


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body=b"", kind="application/octet-stream"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def stored(self):
        path = unquote(urlsplit(self.path).path)
        parts = [p for p in path.split("/") if p not in ("", ".", "..")]
        return path, os.path.join(DATA, *parts) if parts else None

    def refused(self):
        if self.headers.get("Cookie"):
            return False
        self.answer(401)
        return True

    def do_GET(self):
        path, file = self.stored()
        if file is None:
            return self.answer(200, b"ERP stand-in", "text/plain")
        if self.refused():
            return
        found = os.path.isfile(file)
        if re.search(r"/DocumentHome\.svc/.*\w+\(.*\)$", path):
            value = open(file, encoding="utf-8").read() if found else None
            return self.answer(200, json.dumps({"value": value}).encode(), "application/json")
        if not found:
            return self.answer(404)
        self.answer(200, open(file, "rb").read())

    def do_PATCH(self):
        path, file = self.stored()
        if file is None:
            return self.answer(405)
        if self.refused():
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        os.makedirs(os.path.dirname(file), exist_ok=True)
        with open(file, "wb") as f:
            f.write(body)
        self.answer(204)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
    server = HTTPServer(("localhost", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "erp", "cert.pem"), os.path.join(HERE, "erp", "key.pem"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"ERP stand-in on https://localhost:{port}, data in {DATA}", flush=True)
    server.serve_forever()
