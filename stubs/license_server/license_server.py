#!/usr/bin/env python3
"""Stands in for the licence activation server (ACTIVATE_DEVICE_ENDPOINT). It always refuses:
a challenge gets a fresh nonce, every activate gets 403 {"error":"invalid_license"}, and no
licence file is ever sent. Usage: license_server.py PORT (listens on 127.0.0.1)."""
import json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            return self.reply(400, {"error": "bad_request"})
        action = req.get("action")
        if action == "challenge" and req.get("device_id"):
            return self.reply(200, {"nonce": secrets.token_urlsafe(24)})
        if action == "activate":
            return self.reply(403, {"error": "invalid_license"})
        return self.reply(400, {"error": "bad_request"})


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
