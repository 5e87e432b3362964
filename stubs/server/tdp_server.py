#!/usr/bin/env python3
"""Stand-in for the vendor's management server, for running and testing the suite on one machine.

Serves the JSON API under /api/ that CommUtils calls, on 127.0.0.1 over plain HTTP. Its state is a
JSON file that a tester may edit while it runs (it is read again on every request):
  {"serials": ["ABCD1234"],
   "clients": {"<uuid>": {"serial": "...", "status": 0, "data_creation": "2026-01-01T00:00:00Z",
                          "polling": 1, "upload": 60, "policy": {...Settings...},
                          "sysinfo": {...}, "acks": [3, ...]}}}
Status is the AgentStatus (0 normal, 2 removed, 3 remote lock, 4 remote wipe, 5 BitLocker recovery).
Changing a policy means changing "policy" and "data_creation". Deleting a client makes it unknown.

  python3 tdp_server.py --port 8080 --state state.json --serials ABCD1234,EFGH5678
"""
import argparse
import datetime
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
DEFAULT_POLICY = {"PolicyId": "default", "Policies": 0, "DefaultGateway": "", "Ssid": "", "SsidWaitPeriod": 0,
                  "PassMiss": 5, "LockMessage1": "", "LockMessage2": "", "UseSoundArarm": 0, "UnlockKey": "",
                  "UninstallPass": "", "GeoFence": [], "UseOffHour": 0, "OffHour": [], "EraseAfterLock": 0,
                  "LockHoursToErase": 0, "WifiChecktype": 0, "TimerLockHour": 0, "TimerEraseHour": 0,
                  "EraseType": 0, "DontSendBLKeys": 0}


def load(path, serials):
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    return {"serials": serials, "clients": {}}


def save(path, state):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(state, f, indent=2, ensure_ascii=False)
    os.replace(tmp, path)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        request = json.loads(self.rfile.read(length) or b"{}")
        path = self.path.rstrip("/").rsplit("/", 1)[-1]
        with LOCK:
            state = load(self.server.state_path, self.server.serials)
            code, body = self.handle_api(state, path, request)
            save(self.server.state_path, state)
        self.reply(code, body)

    def handle_api(self, state, path, request):
        uuid = request.get("UUID", "")
        client = state["clients"].get(uuid)
        if path == "register":
            serial = request.get("Serial", "")
            if not serial:
                return 401, None
            if serial not in state["serials"]:
                return 404, None
            now = datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%SZ")
            state["clients"][uuid] = {"serial": serial, "status": 0, "data_creation": now, "polling": 1,
                                      "upload": 60, "policy": dict(DEFAULT_POLICY), "sysinfo": None, "acks": []}
            return 200, {"Result": "OK"}
        if client is None:
            return 204, None
        if path == "polling":
            return 200, {"DataCreation": client["data_creation"], "PollingInterval": client["polling"],
                         "UploadInterval": client["upload"], "AgentStatus": client["status"]}
        if path == "policy":
            return 200, client["policy"]
        if path == "sysinfo":
            client["sysinfo"] = request
            return 200, {"Result": "OK"}
        if path == "received":
            client["acks"].append(request.get("AgentStatus"))
            return 200, {"Result": "OK"}
        return 404, None

    def log_message(self, fmt, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--state", default="tdp_state.json")
    parser.add_argument("--serials", default="")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.state_path = args.state
    server.serials = [s for s in args.serials.split(",") if s]
    with LOCK:
        state = load(args.state, server.serials)
        state["serials"] = sorted(set(state["serials"]) | set(server.serials))
        save(args.state, state)
    server.serve_forever()


if __name__ == "__main__":
    main()
