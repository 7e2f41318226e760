#!/usr/bin/env python3
"""Stand-in for the time recorder web service that the program's ApiBase posts to; not the real
service. It knows only the accounts it is started with.

    python3 stubs/timecard_service.py PORT GROUP_ID:ADMIN_ID:PASSWORD [...]

Listens on 127.0.0.1:PORT (0 takes a free port) and prints the port it listens on.
POST clientauth   group_id, admin_id, password: 200 for one of its accounts, else 401.
POST portregister group_id, admin_id, port: 200 for a known group and admin, records the port
                  for the group and prints it; else 401.
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

accounts = {tuple(account.split(":", 2)) for account in sys.argv[2:]}
ports = {}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        form = {name: values[0] for name, values in parse_qs(body).items()}
        group, admin = form.get("group_id"), form.get("admin_id")
        if self.path == "/clientauth":
            known = (group, admin, form.get("password")) in accounts
        elif self.path == "/portregister":
            known = any(account[:2] == (group, admin) for account in accounts)
            if known:
                ports[group] = form.get("port")
                print(f"registered port {ports[group]} for group {group}", flush=True)
        else:
            self.send_error(404)
            return
        self.send_response(200 if known else 401)
        self.send_header("Content-Length", "0")
        self.end_headers()


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(f"listening on 127.0.0.1:{server.server_port}", flush=True)
server.serve_forever()
