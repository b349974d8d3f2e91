#!/usr/bin/env python3
"""A stand-in for a Gitea server (not Gitea), for the build server's tests and local trials.

Start:  python3 stubs/gitea.py ROOT [PORT]
Listens on 127.0.0.1:PORT (0 or none: a free port) and prints the port on its first line.
ROOT holds bare repositories as ROOT/<owner>/<name>.git. It answers, under one base URL:
  GET  /api/v1/repos/O/N/contents/PATH?ref=REF   200 when PATH exists at REF, else 404
  POST /api/v1/repos/O/N/statuses/REF             201; each status is appended to ROOT/statuses.jsonl
  GET  /O/N.git/...                               git's dumb HTTP protocol over the bare repository
  GET  /api/v1/repos/O/N/releases[/ID]            the releases or one, as ROOT/releases.json holds them:
                                                  [{"id": 1, "repo": "O/N", "tag_name": ..., "name": ..., ...}]
  POST /api/v1/repos/O/N/releases/ID/assets?name= 201; stores the multipart part "attachment" as
                                                  ROOT/assets/ID/NAME
"""
import email.parser, email.policy, json, os, re, subprocess, sys, threading
from http.server import ThreadingHTTPServer, SimpleHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs, unquote

ROOT = os.path.abspath(sys.argv[1])
lock = threading.Lock()


def load_releases():
    path = os.path.join(ROOT, "releases.json")
    return json.load(open(path)) if os.path.exists(path) else []


class Handler(SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=ROOT, **kwargs)

    def reply(self, status, value=None):
        body = json.dumps(value).encode() if value is not None else b""
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        # each connection ends after its answer, so a client must not send on it again
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def api(self):
        url = urlsplit(self.path)
        m = re.match(r"^/api/v1/repos/([^/]+)/([^/]+)/(.*)$", unquote(url.path))
        return (m.group(1), m.group(2), m.group(3), parse_qs(url.query)) if m else None

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        call = self.api()
        if call is None:
            if self.path.split("?")[0].endswith("/info/refs"):
                repo = os.path.join(ROOT, unquote(self.path.split("?")[0])[1:-len("/info/refs")])
                subprocess.run(["git", "--git-dir", repo, "update-server-info"], capture_output=True)
            self.path = self.path.split("?")[0]
            return super().do_GET()
        owner, name, rest, query = call
        repo = os.path.join(ROOT, owner, name + ".git")
        if rest.startswith("contents/"):
            ref = query.get("ref", ["HEAD"])[0]
            path = rest[len("contents/"):]
            out = subprocess.run(["git", "--git-dir", repo, "rev-parse", "%s:%s" % (ref, path)],
                                 capture_output=True, text=True)
            if out.returncode != 0:
                return self.reply(404, {"message": "not found"})
            return self.reply(200, {"name": os.path.basename(path), "path": path, "sha": out.stdout.strip(), "type": "file"})
        with lock:
            releases = [r for r in load_releases() if r["repo"] == owner + "/" + name]
        if rest == "releases":
            return self.reply(200, releases)
        found = [r for r in releases if rest == "releases/%d" % r["id"]]
        self.reply(200, found[0]) if found else self.reply(404, {"message": "not found"})

    def do_POST(self):
        call = self.api()
        if call is None:
            return self.reply(404, {"message": "not found"})
        owner, name, rest, query = call
        if rest.startswith("statuses/"):
            status = json.loads(self.body())
            status.update(repo=owner + "/" + name, sha=rest[len("statuses/"):], authorization=self.headers.get("Authorization"))
            with lock, open(os.path.join(ROOT, "statuses.jsonl"), "a") as f:
                f.write(json.dumps(status) + "\n")
            return self.reply(201, status)
        m = re.match(r"^releases/(\d+)/assets$", rest)
        if m and "name" in query:
            message = email.parser.BytesParser(policy=email.policy.default).parsebytes(
                b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + self.body())
            for part in message.iter_parts():
                if part.get_param("name", header="content-disposition") == "attachment":
                    folder = os.path.join(ROOT, "assets", m.group(1))
                    os.makedirs(folder, exist_ok=True)
                    filename = os.path.basename(query["name"][0])
                    with open(os.path.join(folder, filename), "wb") as f:
                        f.write(part.get_payload(decode=True))
                    return self.reply(201, {"id": len(os.listdir(folder)), "name": filename, "browser_download_url":
                                            "http://%s:%d/assets/%s/%s" % (*self.server.server_address, m.group(1), filename)})
        self.reply(404, {"message": "not found"})


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
