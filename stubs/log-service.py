#!/usr/bin/env python3
"""Stand-in for garnovex's log service at https://it.ocrsoft.example/ (Form1.siteurl).

Usage: log-service.py CERT KEY OUT. Listens on 127.0.0.1 on a free port and prints that port;
garnovex reaches it through http_proxy. It answers each CONNECT, speaks TLS with CERT and KEY,
appends the body of each POST, one line, to OUT, and answers 200."""
import socketserver, ssl, sys

cert, key, out = sys.argv[1:4]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)


def read_head(stream):
    lines = []
    for line in iter(stream.readline, b""):
        if line in (b"\r\n", b"\n"):
            return lines
        lines.append(line.decode("latin-1").strip())
    return None


class Handler(socketserver.StreamRequestHandler):
    rbufsize = 0  # the TLS handshake that follows the CONNECT must stay unread

    def handle(self):
        if not (read_head(self.rfile) or [""])[0].startswith("CONNECT "):
            return
        self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
        with context.wrap_socket(self.connection, server_side=True) as tls:
            stream = tls.makefile("rb")
            while True:
                head = read_head(stream)
                if not head:
                    return
                fields = dict(line.lower().split(":", 1) for line in head[1:] if ":" in line)
                if fields.get("expect", "").strip() == "100-continue":
                    tls.sendall(b"HTTP/1.1 100 Continue\r\n\r\n")
                body = stream.read(int(fields.get("content-length", 0)))
                with open(out, "ab") as log:
                    log.write(body + b"\n")
                tls.sendall(b"HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n")


socketserver.ThreadingTCPServer.daemon_threads = True
server = socketserver.ThreadingTCPServer(("127.0.0.1", 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
