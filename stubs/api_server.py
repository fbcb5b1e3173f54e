#!/usr/bin/env python3
"""Stand-in for the TorvaRo API server (not the real one), for running and testing the agent here.
Usage: api_server.py PORT TOKEN OUTFILE [VERSION ZIP]
Listens on 127.0.0.1:PORT. POST /checkin and /discovery take a JSON body: one whose org_token is not TOKEN
gets 401; each accepted body is appended to OUTFILE as one JSON line. GET /agent/version answers
{"version", "url"} and the url serves ZIP, when VERSION and ZIP are given; 404 otherwise.
Each request prints one line on stderr."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, token, outfile = int(sys.argv[1]), sys.argv[2], sys.argv[3]
version, zip_path = (sys.argv[4], sys.argv[5]) if len(sys.argv) > 5 else (None, None)


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body=b'', ctype='application/json'):
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        if self.path not in ('/checkin', '/discovery'):
            return self.answer(404)
        if body.get('org_token') != token:
            return self.answer(401, b'{"error": "invalid token"}')
        with open(outfile, 'a') as f:
            f.write(json.dumps(body) + '\n')
        self.answer(200, b'{"ok": true}')

    def do_GET(self):
        path = self.path.split('?')[0]
        if version and path == '/agent/version':
            url = 'http://127.0.0.1:%d/agent/TorvaRo.zip' % port
            return self.answer(200, json.dumps({'version': version, 'url': url}).encode())
        if version and path == '/agent/TorvaRo.zip':
            with open(zip_path, 'rb') as f:
                return self.answer(200, f.read(), 'application/zip')
        self.answer(404)


HTTPServer(('127.0.0.1', port), Handler).serve_forever()
