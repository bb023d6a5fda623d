#!/usr/bin/env python3
"""Stand-in for Grafana Loki, which can't be had here: listens on 127.0.0.1:3100, accepts the
Serilog sink's POST /loki/api/v1/push (JSON), prints each pushed line with its labels and the
basic-auth login when one is sent, and answers 204."""
import base64
import json
from http.server import BaseHTTPRequestHandler, HTTPServer


class Push(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/loki/api/v1/push":
            self.send_error(404)
            return
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        auth = self.headers.get("Authorization", "")
        login = base64.b64decode(auth[6:]).decode().split(":")[0] if auth.startswith("Basic ") else "-"
        for stream in body["streams"]:
            labels = ",".join(f"{k}={v}" for k, v in stream["stream"].items())
            for _, line in stream["values"]:
                print(f"[{login}] {{{labels}}} {line}", flush=True)
        self.send_response(204)
        self.end_headers()

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", 3100), Push).serve_forever()
