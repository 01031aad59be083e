#!/usr/bin/env python3
"""Stands in for the download server that the updater and the launcher fetch from.

python3 stubs/download_server.py ROOT PORT serves the files under ROOT on 127.0.0.1:PORT. A request
for <dir>/manifest.json serves that file where ROOT holds it, and otherwise builds the manifest
from the files under <dir>/files/ (SHA-256 in hex, the version from <dir>/version if present).
"""
import hashlib, http.server, json, os, sys

ROOT = os.path.abspath(sys.argv[1])


def build_manifest(folder):
    files = []
    for top, _, names in os.walk(os.path.join(folder, "files")):
        for name in sorted(names):
            full = os.path.join(top, name)
            with open(full, "rb") as f:
                data = f.read()
            path = os.path.relpath(full, os.path.join(folder, "files")).replace(os.sep, "/")
            files.append({"path": path, "size": len(data), "hash": hashlib.sha256(data).hexdigest()})
    version_file = os.path.join(folder, "version")
    version = open(version_file).read().strip() if os.path.isfile(version_file) else None
    return json.dumps({"version": version, "files": files}).encode()


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=ROOT, **kwargs)

    def do_GET(self):
        local = self.translate_path(self.path)
        if os.path.basename(local) == "manifest.json" and not os.path.isfile(local):
            body = build_manifest(os.path.dirname(local))
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)
        else:
            super().do_GET()


Handler.extensions_map[".json"] = "application/json"
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
