#!/usr/bin/env python3
"""Stand-in for the vendor's update server (https://vendor.example/meltefen/...).

Serves a folder over HTTPS: FOLDER/meltefen/updates/stable.json is the feed MacAppUpdates checks,
FOLDER/meltefen/releases/MelteFen-<version>.pkg the installers it downloads. A missing file is a 404.
Run setup.sh once first (certificate, hosts entry). Usage: server.py FOLDER [PORT] (default 443, needs root).
"""
import http.server
import ssl
import sys
from functools import partial

STATE = "/var/lib/meltefen-update-feed"

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 443
server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", port), partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(f"{STATE}/vendor.example.crt", f"{STATE}/vendor.example.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"Serving {folder} at https://vendor.example:{port}/", flush=True)
server.serve_forever()
