# Stand-in for the telemetry, feedback and update servers, which can't be had: a plain HTTP server
# on 127.0.0.1 that the settings point at (TelemetryServiceUrl, SendFeedbackServiceUrl, Updates:*).
# GET answers the file under the served folder at the same path (update manifests, data zips);
# POST keeps what it receives, one body a line, in <folder>/received/<path>.jsonl.
# Usage: python3 stubs/standin_server.py [port] [folder]   (defaults: 5080, the current folder)
import os
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
folder = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else os.getcwd()


class Handler(SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=folder, **kwargs)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        path = os.path.join(folder, "received", self.path.strip("/").replace("/", "_") + ".jsonl")
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "ab") as received:
            received.write(body + b"\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
