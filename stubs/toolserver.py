#!/usr/bin/env python3
"""Stand-in for the tools' release downloads, for running and testing VidPull here only.

VIDPULL_RELEASES points the app at it. It serves the stand-ins built into a folder (stubs/bin):
a request ending in yt-dlp.exe gets yt-dlp.exe itself; one for the ffmpeg zip gets a zip holding
<zip name>/bin/ffmpeg.exe, as the real build is laid out; one for the Deno zip gets a zip holding
deno.exe. Anything else is 404.
Usage: python3 stubs/toolserver.py PORT FOLDER
"""
import io
import os
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER = sys.argv[2]


def body(path):
    name = path.rsplit("/", 1)[-1]
    if name == "yt-dlp.exe":
        with open(os.path.join(FOLDER, name), "rb") as f:
            return f.read()
    if name.endswith(".zip") and (name.startswith("ffmpeg") or name.startswith("deno")):
        exe = "ffmpeg.exe" if name.startswith("ffmpeg") else "deno.exe"
        inside = name[:-4] + "/bin/" + exe if exe == "ffmpeg.exe" else exe
        data = io.BytesIO()
        with zipfile.ZipFile(data, "w") as z:
            z.write(os.path.join(FOLDER, exe), inside)
        return data.getvalue()
    return None


class Releases(BaseHTTPRequestHandler):
    def do_GET(self):
        data = body(self.path)
        if data is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Releases).serve_forever()
