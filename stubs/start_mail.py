"""Stands in for the Mitt Mail mail service, which is not in this repository.

It does for real what the desktop launcher relies on: one service per data folder, a loopback
port with a start token, the health check, the session cookie, a few pages and the close request.
It holds no mail.
"""
import argparse
import fcntl
import hashlib
import http.cookies
import http.server
import json
import os
import secrets
import signal
import sys
import threading
import urllib.parse

VERSION = "0.19.86"
TOKEN = secrets.token_urlsafe(32)

PAGES = {
    "/": """<!doctype html><html><head><meta charset="utf-8"><title>Innhólf · Mitt Mail</title></head><body>
<h1>Innhólf</h1>
<p><a href="/message-window?id=1" target="_blank">Velkomin í Mitt Mail</a></p>
<p><a href="/folder-window?name=inbox" target="_blank">Opna Innhólf í nýjum glugga</a></p>
<p><a href="/settings" target="_blank">Stillingar</a></p>
<p><a href="https://example.is/">example.is</a></p>
<p><a href="mailto:anna@example.is">Skrifa til anna@example.is</a></p>
</body></html>""",
    "/message-window": """<!doctype html><html><head><meta charset="utf-8"><title>Velkomin í Mitt Mail</title></head><body>
<p>Frá: Mitt Mail</p><p>Pósthólfið þitt er tilbúið.</p>
<p><a href="/api/print/1" target="_blank">Prenta</a></p>
</body></html>""",
    "/folder-window": """<!doctype html><html><head><meta charset="utf-8"><title>Innhólf</title></head><body>
<p><a href="/message-window?id=1" target="_blank">Velkomin í Mitt Mail</a></p>
</body></html>""",
}
PRINT_PAGE = """<!doctype html><html><head><meta charset="utf-8"><title>Prenta</title></head><body>
<p>Velkomin í Mitt Mail</p></body></html>"""


def say(text):
    # The launcher that reads this output may be gone; the service goes on without it.
    try:
        print(text, file=sys.stderr, flush=True)
    except OSError:
        pass


def write_whole(path, text):
    temp = path + ".tmp"
    with open(temp, "w", encoding="utf-8") as stream:
        stream.write(text)
    os.replace(temp, path)


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, code, body, content_type="text/html; charset=utf-8", headers=()):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        say("%s - %s" % (self.address_string(), format % args))

    def signed_in(self):
        cookie = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
        return "northstar" in cookie and secrets.compare_digest(cookie["northstar"].value, TOKEN)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/api/health":
            health = {"service": "northstar-mail", "version": VERSION,
                      "instance": hashlib.sha256(TOKEN.encode()).hexdigest()}
            return self.send(200, json.dumps(health), "application/json")
        if url.path == "/start":
            token = urllib.parse.parse_qs(url.query).get("token", [""])[0]
            if not secrets.compare_digest(token, TOKEN):
                return self.send(403, "Forbidden")
            cookie = "northstar=%s; Path=/; HttpOnly; SameSite=Strict" % TOKEN
            return self.send(303, "", headers=[("Location", "/"), ("Set-Cookie", cookie)])
        if not self.signed_in():
            return self.send(403, "Forbidden")
        page = PRINT_PAGE if url.path.startswith("/api/print/") else PAGES.get(url.path)
        if page is None:
            return self.send(404, "Not found")
        self.send(200, page)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        origin = "http://127.0.0.1:%d" % self.server.server_port
        if self.path != "/api/desktop-close" or not self.signed_in() or self.headers.get("Origin") != origin:
            return self.send(403, "Forbidden")
        self.send(200, "{}", "application/json")
        threading.Thread(target=self.server.shutdown).start()
        say("Desktop closed; stopping the mail service.")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--no-open", action="store_true")
    parser.add_argument("--port-file")
    args = parser.parse_args()
    data = os.environ["MITT_MAIL_DATA_DIR"]
    os.makedirs(data, exist_ok=True)
    lock = open(os.path.join(data, "service.lock"), "w")
    try:
        fcntl.flock(lock, fcntl.LOCK_EX | fcntl.LOCK_NB)
    except OSError:
        say("Mitt Mail workspace is already running for " + data)
        return 3
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    url = "http://127.0.0.1:%d/start?token=%s" % (server.server_port, TOKEN)
    session = os.path.join(data, "service-session.json")
    try:
        write_whole(session, json.dumps({"url": url}))
        if args.port_file:
            write_whole(args.port_file, url)
        say("Mail service listening on 127.0.0.1:%d" % server.server_port)
        server.serve_forever()
    finally:
        server.server_close()
        if os.path.exists(session):
            os.remove(session)
    return 0


if __name__ == "__main__":
    sys.exit(main())
