"""Stand-in meta proxy (ZentaVik's download proxies): HTTPS on 127.0.0.1.
GET /cg/status/ping answers "pong"; GET /download/PATH serves the file PATH from the folder ROOT.
Usage: metaproxy.py ROOT PORT CERT KEY"""
import http.server
import os
import ssl
import sys

root, port, cert, key = sys.argv[1:5]
root = os.path.realpath(root)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/cg/status/ping":
            body = b"pong"
        elif self.path.startswith("/download/"):
            file = os.path.realpath(os.path.join(root, self.path[len("/download/"):]))
            if not file.startswith(root + os.sep) or not os.path.isfile(file):
                return self.send_error(404)
            with open(file, "rb") as f:
                body = f.read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
