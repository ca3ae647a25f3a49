#!/usr/bin/env python3
# Stands in for SOLMEVIO's Ratchet update service: answers PrinterPier's version check and "Add to Ratchet" on 127.0.0.1.
# Usage: python3 ratchet.py [port] [latest-version]; point a run at it with PRINTERPIER_RATCHET_URL=http://127.0.0.1:PORT/
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
LATEST = sys.argv[2] if len(sys.argv) > 2 else "9.9.0"
BASE = f"http://127.0.0.1:{PORT}/"
added = set()


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/printerpier/check":
            return self.answer(404, {"error": "not found"})
        version = parse_qs(url.query).get("version", [""])[0]
        self.answer(200, {"latest": LATEST, "notes": BASE + "notes/" + LATEST, "download": BASE + "download/" + LATEST,
                          "ratchet": version not in added})

    def do_POST(self):
        url = urlparse(self.path)
        if url.path != "/printerpier/ratchet":
            return self.answer(404, {"error": "not found"})
        added.add(parse_qs(url.query).get("version", [""])[0])
        self.answer(200, {"added": True})


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
