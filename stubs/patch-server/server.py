#!/usr/bin/env python3
"""Stand-in for the game's patch server: serves a folder of sample files on 127.0.0.1 and
answers /manifest.json with a manifest computed from that folder at request time."""
import argparse
import datetime
import hashlib
import json
import os
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

FILES_PREFIX = "/files/"


def build_manifest(folder, base_url):
    files = []
    for parent, _, names in os.walk(folder):
        for name in sorted(names):
            full = os.path.join(parent, name)
            with open(full, "rb") as handle:
                data = handle.read()
            modified = datetime.datetime.fromtimestamp(os.path.getmtime(full), datetime.timezone.utc)
            files.append({
                "path": os.path.relpath(full, folder).replace(os.sep, "/"),
                "size": len(data),
                "sha256": hashlib.sha256(data).hexdigest(),
                "modifiedUtc": modified.strftime("%Y-%m-%dT%H:%M:%SZ"),
            })
    files.sort(key=lambda entry: entry["path"])
    return {
        "version": str(len(files)),
        "baseUrl": base_url,
        "announcement": "Stand-in patch server: %d files." % len(files),
        "launchExe": "system/Game.exe",
        "launchArgs": "-standin -lang=en",
        "files": files,
    }


class Handler(SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/manifest.json":
            return super().do_GET()
        host, port = self.server.server_address[:2]
        manifest = build_manifest(self.directory, "http://%s:%d%s" % (host, port, FILES_PREFIX))
        body = json.dumps(manifest, indent=2).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def translate_path(self, path):
        if not path.startswith(FILES_PREFIX):
            return ""
        return super().translate_path("/" + path[len(FILES_PREFIX):])


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--folder", default=os.path.join(here, "files"))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), partial(Handler, directory=os.path.abspath(args.folder)))
    print("patch server stand-in on http://127.0.0.1:%d/manifest.json" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
