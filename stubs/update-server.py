#!/usr/bin/env python3
"""Stand-in for ScreenHelper's update server: serves FOLDER on 127.0.0.1 with a manifest,
latest.json, written at start for FOLDER/ScreenHelper.exe and the VERSION given.
Point the program at it with SCREENHELPER_UPDATE_MANIFEST=http://127.0.0.1:PORT/latest.json."""
import functools, hashlib, http.server, json, os, sys

def main():
    if len(sys.argv) not in (3, 4):
        sys.exit("usage: update-server.py FOLDER VERSION [PORT]")
    folder, version = sys.argv[1], sys.argv[2]
    port = int(sys.argv[3]) if len(sys.argv) == 4 else 8765
    with open(os.path.join(folder, "ScreenHelper.exe"), "rb") as build:
        data = build.read()
    manifest = {"version": version, "url": "ScreenHelper.exe", "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}
    with open(os.path.join(folder, "latest.json"), "w") as out:
        json.dump(manifest, out)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()

if __name__ == "__main__":
    main()
