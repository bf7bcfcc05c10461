#!/usr/bin/env python3
"""Stand-in for EdgeLink's licence server: an HTTP server on 127.0.0.1 that
refuses every request with a message. The real server can't be had here, and no
answer of this one lets the app past its licence check.

    python3 stubs/licence-server/server.py [PORT]      (default 8765)

Then point the app at it: LicenseServer=http://127.0.0.1:PORT in settings.ini,
or Advanced on the sign-in page."""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MESSAGE = "This license server is a stand-in: it refuses every request.".encode()


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(MESSAGE)))
        self.end_headers()
        self.wfile.write(MESSAGE)

    do_GET = do_POST = do_PUT = do_DELETE = refuse

    def log_message(self, *args):
        pass


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
ThreadingHTTPServer(("127.0.0.1", port), Refuse).serve_forever()
