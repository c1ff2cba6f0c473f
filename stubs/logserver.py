#!/usr/bin/env python3
"""Stand-in for the log server that LogFileUploader posts to, which can't be had here.

Listens on 127.0.0.1:1209. POST /api/upload with a multipart field "file" stores the file under
the folder given as the first argument (default: uploads) and answers 200 with JSON giving the
stored file's name and byte count. Any other method or path gets 404.
"""
import email.parser
import email.policy
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else "uploads")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/upload":
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = "Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head.encode() + body)
        part = next((p for p in message.iter_parts() if p.get_param("name", header="content-disposition") == "file"), None)
        if part is None or not part.get_filename():
            return self.send_error(400, "no multipart field 'file'")
        name = os.path.basename(part.get_filename())
        data = part.get_payload(decode=True) or b""
        os.makedirs(FOLDER, exist_ok=True)
        with open(os.path.join(FOLDER, name), "wb") as f:
            f.write(data)
        answer = json.dumps({"file": name, "bytes": len(data)}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    def do_GET(self):
        self.send_error(404)

    do_PUT = do_DELETE = do_HEAD = do_GET


if __name__ == "__main__":
    print("storing uploads in", FOLDER)
    ThreadingHTTPServer(("127.0.0.1", 1209), Handler).serve_forever()
