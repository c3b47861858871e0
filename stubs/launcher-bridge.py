#!/usr/bin/env python3
"""Stand-in for the Emerald web bridge (launcher-bridge.php).

Usage: python3 stubs/launcher-bridge.py PORT RECORDFILE
Listens on 127.0.0.1:PORT, accepts a POST of an
application/x-www-form-urlencoded form (token, nick, action, p1, p2, source)
on any path, appends one line per request to RECORDFILE and prints it:
    token=... nick=... action=... p1=... p2=... source=...
and answers 200 "OK". Other methods get 405.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

FIELDS = ("token", "nick", "action", "p1", "p2", "source")


class BridgeHandler(BaseHTTPRequestHandler):
    record_file = None

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace") if length > 0 else ""
        form = parse_qs(body, keep_blank_values=True)
        line = " ".join("%s=%s" % (name, form.get(name, [""])[0]) for name in FIELDS)
        with open(self.record_file, "a", encoding="utf-8") as record:
            record.write(line + "\n")
            record.flush()
        print(line, flush=True)
        self.answer(200, b"OK")

    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        if code == 405:
            self.send_header("Allow", "POST")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def not_allowed(self):
        self.answer(405, b"Method Not Allowed")

    do_GET = do_HEAD = do_PUT = do_DELETE = do_PATCH = do_OPTIONS = not_allowed

    def log_message(self, format, *args):
        pass


def main():
    if len(sys.argv) != 3:
        sys.stderr.write("usage: launcher-bridge.py PORT RECORDFILE\n")
        return 2
    BridgeHandler.record_file = sys.argv[2]
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), BridgeHandler)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
