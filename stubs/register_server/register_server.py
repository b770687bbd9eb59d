#!/usr/bin/env python3
"""Stands in for the device register server (REGISTER_DEVICE_ENDPOINT): POST
{device_id, public_key, name} registers the device's public key (base64 SPKI) in memory and
answers {device_id, key_id, tier, status, result}; a device id already registered with another
key is refused with 409 {"error":"device_key_mismatch"}. Usage: register_server.py PORT."""
import base64, binascii, hashlib, json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

devices = {}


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
            device_id, key = req["device_id"], base64.b64decode(req["public_key"], validate=True)
        except (ValueError, KeyError, binascii.Error):
            return self.reply(400, {"error": "bad_request"})
        if not device_id or not key:
            return self.reply(400, {"error": "bad_request"})
        known = devices.get(device_id)
        if known is not None and known != key:
            return self.reply(409, {"error": "device_key_mismatch"})
        devices[device_id] = key
        self.reply(200, {"device_id": device_id, "key_id": hashlib.sha256(key).hexdigest()[:32],
                         "tier": "free", "status": "active",
                         "result": "already_registered" if known else "registered"})


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
