#!/usr/bin/env python3
"""Stand-in for the Teams webhook and the Sentry endpoint: records every POST it gets.

Each request is appended as one JSON line {"path": ..., "body": ...} to the file given by
--out (default .webhook/requests.jsonl) and printed. Gzip bodies (as Sentry sends them) are
unpacked first. Usage: python3 stubs/webhook/webhook.py [--port 8099] [--out FILE]
"""
import argparse, gzip, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8099)
    parser.add_argument("--out", default=".webhook/requests.jsonl")
    options = parser.parse_args()
    os.makedirs(os.path.dirname(os.path.abspath(options.out)), exist_ok=True)

    class Recorder(BaseHTTPRequestHandler):
        def do_POST(self):
            body = self.read_body()
            if self.headers.get("Content-Encoding") == "gzip":
                body = gzip.decompress(body)
            line = json.dumps({"path": self.path, "body": body.decode("utf-8", "replace")})
            with open(options.out, "a", encoding="utf-8") as out:
                out.write(line + "\n")
            print(line, flush=True)
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.end_headers()
            self.wfile.write(b"{}")

        def read_body(self):
            if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
                return self.rfile.read(int(self.headers.get("Content-Length") or 0))
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                if size == 0:
                    self.rfile.readline()
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()

        def log_message(self, *args):
            pass

    ThreadingHTTPServer(("127.0.0.1", options.port), Recorder).serve_forever()


if __name__ == "__main__":
    main()
