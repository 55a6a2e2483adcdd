#!/usr/bin/env python3
"""Plain stand-in for the gateway cloud, which can't be had here: not the real service.

Serves, on 127.0.0.1 and the port given as argument, the URLs of appsettings.json:
create, validate, config, action and status, plus the files in stubs/files/ under /files/.
Requests that reach it as a proxy (absolute URL in the request line) are answered the same way.
Its data, the registered gateways with their serial, application list and last status, is
cloud.json beside this file, read and written on every request.
Usage: python3 stubs/cloud.py PORT
"""
import base64, json, os, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "cloud.json")


def load():
    with open(DATA) as f:
        return json.load(f)


def save(data):
    with open(DATA, "w") as f:
        json.dump(data, f, indent=2)


class Cloud(BaseHTTPRequestHandler):
    def answer(self, code, body=b"", kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def gateway(self, data):
        """The gateway whose Basic id:serial is registered, else None."""
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Basic "):
            return None
        node, _, serial = base64.b64decode(auth[6:]).decode().partition(":")
        entry = data["gateways"].get(node)
        return entry if entry and entry["serial"] == serial else None

    def route(self):
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        data = load()
        if self.command == "GET" and parts[0] == "create":
            # Raw base64, whose '+' must not turn into a space as in a form.
            props = json.loads(base64.b64decode(unquote(url.query.partition("props=")[2])))
            serial = str(uuid.uuid4())
            data["gateways"][props["params"]["create_uuid"]] = {"serial": serial, "application": [], "status": {}}
            save(data)
            return self.answer(200, json.dumps({"id": props["params"]["create_uuid"], "serial": serial}).encode())
        if self.command == "GET" and parts[0] == "files":
            path = os.path.join(HERE, "files", os.path.basename(url.path))
            if not os.path.isfile(path):
                return self.answer(404)
            with open(path, "rb") as f:
                return self.answer(200, f.read(), "application/octet-stream")
        entry = self.gateway(data)
        if entry is None:
            return self.answer(403)
        if self.command == "POST" and parts[0] == "validate":
            return self.answer(200, b"{}")
        if self.command == "GET" and parts[0] == "config":
            return self.answer(200, json.dumps({"application": entry["application"]}).encode())
        if self.command == "POST" and parts[-1] == "actions":
            form = {k: v[0] for k, v in parse_qs(body).items()}
            for app in entry["application"]:
                if app["application_name"] == form.get("application_name") and form.get("action") in app["actions"]:
                    app["actions"].remove(form["action"])
            save(data)
            return self.answer(200, b"{}")
        if self.command == "PUT" and parts[-1] == "status":
            status = json.loads(body)
            entry.setdefault("status", {})[status["application_name"]] = status
            save(data)
            return self.answer(200, b"{}")
        return self.answer(404)

    do_GET = do_POST = do_PUT = route


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Cloud).serve_forever()
