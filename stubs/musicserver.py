#!/usr/bin/env python3
"""Stand-in for the music services' public pages, for running and testing VidPull here only.

VIDPULL_MUSIC points the app at it; the app asks for http://127.0.0.1:PORT/<service host><path>.
Each list in stubs/music/lists.json (keyed by host and path) is served in the shape PlaylistReader
reads: Spotify's embed page and Apple Music's page carry the list as JSON in a script tag, and the
vidpull.test host answers with the list itself as JSON. Anything else is 404.
Usage: python3 stubs/musicserver.py PORT
"""
import html
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "music", "lists.json"), encoding="utf-8") as f:
    LISTS = json.load(f)


def page(script_id, data):
    # "</" can't appear inside a script tag, so it is escaped as JSON allows.
    text = json.dumps(data).replace("</", "<\\/")
    return ("<!DOCTYPE html><html><head><title>Playlist</title></head><body>"
            '<script id="%s" type="application/json">%s</script></body></html>'
            % (script_id, text))


def render(key, lst):
    if key.startswith("open.spotify.com/"):
        tracks = [{"title": t["title"], "subtitle": t["artist"], "duration": int(t["seconds"] * 1000)} for t in lst["tracks"]]
        return "text/html", page("__NEXT_DATA__", {"props": {"pageProps": {"state": {"data": {"entity": {
            "name": lst["name"], "trackList": tracks}}}}}})
    if key.startswith("music.apple.com/"):
        tracks = [{"title": t["title"], "artistName": t["artist"], "duration": int(t["seconds"] * 1000)} for t in lst["tracks"]]
        return "text/html", page("serialized-server-data", [{"data": {"sections": [
            {"itemKind": "containerDetailHeaderLockup", "items": [{"title": lst["name"]}]},
            {"itemKind": "trackLockup", "items": tracks}]}}])
    return "application/json", json.dumps(lst)


class Pages(BaseHTTPRequestHandler):
    def do_GET(self):
        key = self.path.split("?")[0].lstrip("/")
        if key not in LISTS:
            self.send_error(404)
            return
        kind, text = render(key, LISTS[key])
        body = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Pages).serve_forever()
