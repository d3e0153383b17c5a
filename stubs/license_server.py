#!/usr/bin/env python3
"""Stand-in for AgentGate's licence server, which can't be had here.

Listens on 127.0.0.1 at the port given as its argument and answers every POST to activate.php and
check.php with HTTP 200 and {"ok": false, "revoked": false, "message": ...}: it always refuses, and
makes no key, receipt or lease. Point AgentGate at it with AGENTGATE_LICENSE_URL=http://127.0.0.1:PORT/
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.split("?")[0].rsplit("/", 1)[-1] not in ("activate.php", "check.php"):
            self.send_error(404)
            return
        body = json.dumps({"ok": False, "revoked": False,
                           "message": "This licence server stand-in refuses every key."}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
