#!/usr/bin/env python3
"""Stand-in for the vendor's license server, for tries and tests only.

It grants no licenses: every request (trial, activate, anything) is answered with
HTTP 403 and {"error": "..."} saying so. Start it with
    python3 stubs/LicenseServer/license_server.py [PORT]      (default 8099, on 127.0.0.1)
and point the settings file's "LicenseServer" at http://127.0.0.1:PORT/license .
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSAL = json.dumps({"error": "this stand-in license server grants no licenses"}).encode()


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_GET = do_POST = do_PUT = do_DELETE = _refuse


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8099
    server = HTTPServer(("127.0.0.1", port), Refuse)
    print(f"license server stand-in (refuses everything) on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()
