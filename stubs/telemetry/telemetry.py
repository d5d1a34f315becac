#!/usr/bin/env python3
"""Stand-in for the telemetry service (services.telemetry.example), which these machines can't reach.

An HTTP proxy on 127.0.0.1 that answers CONNECT services.telemetry.example:443, terminates TLS with
a self-signed certificate for that name (made with openssl at start), records each request as one
line (method, path and JSON body) to posts.log and its output, and answers 200. The program reaches
it with HTTPS_PROXY=http://127.0.0.1:PORT and SSL_CERT_FILE=DIR/cert.pem.
"""
import argparse
import os
import socket
import ssl
import subprocess
import sys
import tempfile
import threading

HOST = "services.telemetry.example"


def make_certificate(directory):
    cert, key = os.path.join(directory, "cert.pem"), os.path.join(directory, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-keyout", key, "-out", cert, "-subj", f"/CN={HOST}",
                    "-addext", f"subjectAltName=DNS:{HOST}"], check=True, capture_output=True)
    return cert, key


def read_head(stream):
    """Reads a request line and headers; returns (request line, headers) or None at the end."""
    line = stream.readline()
    if not line:
        return None
    headers = {}
    while True:
        header = stream.readline().decode("latin-1")
        if header in ("\r\n", "\n", ""):
            return line.decode("latin-1").strip(), headers
        name, _, value = header.partition(":")
        headers[name.strip().lower()] = value.strip()


def serve(client, context, record):
    with client:
        plain = client.makefile("rb", buffering=0)
        head = read_head(plain)
        if head is None:
            return
        method, target, _ = head[0].split(" ", 2)
        if method != "CONNECT" or target != f"{HOST}:443":
            client.sendall(b"HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n")
            return
        client.sendall(b"HTTP/1.1 200 Connection established\r\n\r\n")
        with context.wrap_socket(client, server_side=True) as tls:
            stream = tls.makefile("rb")
            while (head := read_head(stream)) is not None:
                request, headers = head
                body = stream.read(int(headers.get("content-length", "0")))
                method, path, _ = request.split(" ", 2)
                record(f"{method} {path} {body.decode('utf-8', 'replace')}")
                tls.sendall(b"HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8888)
    parser.add_argument("--dir", default=None, help="where cert.pem and posts.log are written")
    args = parser.parse_args()
    directory = args.dir or tempfile.mkdtemp(prefix="telemetry-")
    os.makedirs(directory, exist_ok=True)

    cert, key = make_certificate(directory)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)

    log_path = os.path.join(directory, "posts.log")
    lock = threading.Lock()

    def record(line):
        with lock, open(log_path, "a", encoding="utf-8") as log:
            log.write(line + "\n")
            print(line, flush=True)

    listener = socket.create_server(("127.0.0.1", args.port))
    print(f"listening on 127.0.0.1:{args.port}; SSL_CERT_FILE={cert}; posts in {log_path}", flush=True)
    while True:
        client, _ = listener.accept()
        threading.Thread(target=serve, args=(client, context, record), daemon=True).start()


if __name__ == "__main__":
    sys.exit(main())
