#!/usr/bin/env python3
"""Stand-in for the WinScraper licence server (not the real one).

Listens on 127.0.0.1 at the port given on the command line and refuses every request with the
reply LicenseClient reads: {"ok": false, "error": "refused", "message": ...}. It grants no trial,
activates no key and issues no token.

    python3 stubs/license-server/license_server.py 8765
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({
    "ok": False,
    "error": "refused",
    "message": "This stand-in licence server refuses every request.",
}).encode("utf-8")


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

    do_GET = do_POST = _refuse

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
