#!/usr/bin/env python3
# Stand-in for the ClassNest website's Sharing service: keeps each recording POSTed to it, and a GET returns them all as the family's backup.
# Usage: python3 stubs/website.py PORT   (binds 127.0.0.1)
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
recordings = []
class Site(BaseHTTPRequestHandler):
    def reply(self, data):
        body = json.dumps(data).encode()
        self.send_response(200); self.send_header('Content-Type', 'application/json'); self.send_header('Content-Length', str(len(body))); self.end_headers(); self.wfile.write(body)
    def do_POST(self):
        recordings.append(json.loads(self.rfile.read(int(self.headers['Content-Length']))))
        self.reply({'saved': len(recordings)})
    def do_GET(self):
        self.reply({'recordings': recordings})
HTTPServer(('127.0.0.1', int(sys.argv[1])), Site).serve_forever()
