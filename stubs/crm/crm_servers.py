#!/usr/bin/env python3
"""Stand-in for the CRM's two servers, which can't be had here, at the addresses crm/App.config names
(appSettings UpdateServer and PhotoServer; both http://localhost/..., so port 80 on loopback).

The update source (Updater.cs): GET <UpdateServer>master/version answers the version given with
--version (default App.config's AppVersion, so the check finds no update); GET
<UpdateServer>archive/master.zip answers a zip of the folder given with --archive (default the CRM's
build output, crm/bin/Debug).

The photo and document store (PhotoRepository.cs), POSTs of JSON: set-bytes.php/ {"name", "file":
base64} keeps the file in the --photos folder (default /tmp/crm-photo); get-bytes.php/ {"name"} answers
it as bare base64 (empty when there is none); delete-bytes.php/ {"name"} removes it; get.php/ {"Name",
"Date", "Type"} answers {"Photo": base64 of the unpacked file} or "No such file" (by Name alone).
"""
import argparse, base64, gzip, io, json, os, threading, zipfile
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, urlsplit

ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
settings = {e.get("key"): e.get("value") for e in ET.parse(os.path.join(ROOT, "crm", "App.config")).iter("add")}
parser = argparse.ArgumentParser(description="Stand-in for the CRM's update and photo servers.")
parser.add_argument("--version", default=settings["AppVersion"])
parser.add_argument("--archive", default=os.path.join(ROOT, "crm", "bin", "Debug"))
parser.add_argument("--photos", default="/tmp/crm-photo")
args = parser.parse_args()
update, photo = urlsplit(settings["UpdateServer"]), urlsplit(settings["PhotoServer"])


def stored(name):
    return os.path.join(args.photos, quote(name, safe="").replace(".", "%2E"))


def read(name):
    try:
        with open(stored(name), "rb") as f:
            return f.read()
    except FileNotFoundError:
        return None


def master_zip():
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as z:
        for folder, _, files in os.walk(args.archive):
            for f in files:
                z.write(os.path.join(folder, f), os.path.relpath(os.path.join(folder, f), args.archive))
    return data.getvalue()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, body, status=200, kind="text/plain; charset=utf-8"):
        body = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == update.path + "master/version":
            return self.answer(args.version + "\n")
        if path == update.path + "archive/master.zip":
            return self.answer(master_zip(), kind="application/zip")
        self.answer("Not found", 404)

    def do_POST(self):
        call = urlsplit(self.path).path[len(photo.path):].strip("/") if self.path.startswith(photo.path) else ""
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if call == "set-bytes.php":
            with open(stored(body["name"]), "wb") as f:
                f.write(base64.b64decode(body["file"]))
            return self.answer("ok")
        if call == "get-bytes.php":
            return self.answer(base64.b64encode(read(body["name"]) or b""))
        if call == "delete-bytes.php":
            if read(body["name"]) is not None:
                os.remove(stored(body["name"]))
            return self.answer("ok")
        if call == "get.php":
            data = read(body["Name"])
            if data is None:
                return self.answer("No such file")
            data = gzip.decompress(data) if data[:2] == b"\x1f\x8b" else data
            return self.answer(json.dumps({"Photo": base64.b64encode(data).decode()}), kind="application/json")
        self.answer("Not found", 404)


os.makedirs(args.photos, exist_ok=True)
servers = [ThreadingHTTPServer(address, Handler) for address in {(u.hostname, u.port or 80) for u in (update, photo)}]
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
print("serving %s and %s, photos in %s" % (settings["UpdateServer"], settings["PhotoServer"], args.photos), flush=True)
servers[0].serve_forever()
