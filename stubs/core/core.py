#!/usr/bin/env python3
"""Stand-in for the DORVIZO Core's loopback server, which the music-room host's page and exports talk to.

Usage: core.py PORT (0: any free port). It binds 127.0.0.1, prints the bootstrap URL with its
#admin fragment and the data's export revision, and serves the page at / (which sets the session
cookie), /api/diagnostics and /api/personal-data/export from data.json beside it.
"""
import hashlib
import json
import os
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")
SESSION = secrets.token_urlsafe(16) + "." + secrets.token_hex(32)
STARTED = time.time()
served = 0
lock = threading.Lock()


def load():
    with open(DATA, "rb") as handle:
        raw = handle.read()
    data = json.loads(raw)
    entries = sum(len(value) for value in data.values())
    return data, "%d.%s" % (entries, hashlib.sha256(raw).hexdigest())


class Core(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, status, body, kind="application/json", headers=()):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def authorised(self):
        cookies = dict(part.strip().split("=", 1) for part in (self.headers.get("Cookie") or "").split(";") if "=" in part)
        return secrets.compare_digest(cookies.get("dorvizo_session", ""), SESSION)

    def refuse(self, status, reason):
        self.reply(status, {"error": reason}, headers=[("X-Dorvizo-Export-Error", reason)])

    def export(self, sections, playlist_ids=None):
        data, _ = load()
        if not sections or any(name not in data for name in sections):
            return self.reply(400, {"error": "invalid_sections"})
        picked = {name: data[name] for name in sections}
        if playlist_ids is not None:
            known = {playlist["id"] for playlist in data["playlists"]}
            if "playlists" not in picked or any(pid not in known for pid in playlist_ids):
                return self.refuse(400, "portability_invalid_playlist_selection")
            picked["playlists"] = [p for p in data["playlists"] if p["id"] in playlist_ids]
        self.reply(200, picked, headers=[("Content-Disposition", 'attachment; filename="dorvizo-personal-data.json"')])

    def handle_one_request(self):
        global served
        with lock:
            served += 1
        super().handle_one_request()

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/":
            page = b"<!doctype html><title>DORVIZO</title><p>DORVIZO Core</p>"
            return self.reply(200, page, "text/html; charset=utf-8", [("Set-Cookie", "dorvizo_session=%s; HttpOnly; Path=/" % SESSION)])
        if not self.authorised():
            return self.reply(401, {"error": "unauthorised"})
        if url.path == "/api/diagnostics":
            data, revision = load()
            bundle = {"started": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(STARTED)),
                      "uptime_seconds": round(time.time() - STARTED, 3), "requests_served": served,
                      "export_revision": revision, "counts": {name: len(value) for name, value in data.items()}}
            return self.reply(200, bundle, headers=[("Content-Disposition", 'attachment; filename="dorvizo-diagnostics.json"')])
        if url.path == "/api/personal-data/export" and self.headers.get("X-Dorvizo-Client") == "1":
            return self.export(",".join(parse_qs(url.query).get("sections", [""])).split(","))
        self.reply(404, {"error": "not_found"})

    def do_POST(self):
        if urlsplit(self.path).path != "/api/personal-data/export" or not self.authorised() or self.headers.get("X-Dorvizo-Client") != "1":
            return self.reply(401, {"error": "unauthorised"})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
            sections, revision = body["sections"], body["export_revision"]
        except (ValueError, KeyError, TypeError):
            return self.reply(400, {"error": "invalid_request"})
        if revision != load()[1]:
            return self.refuse(409, "portability_export_changed")
        self.export(sections, body.get("playlist_ids"))


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Core)
    print("http://127.0.0.1:%d/#admin=%s" % (server.server_port, secrets.token_urlsafe(32)), flush=True)
    print(load()[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
