#!/usr/bin/env python3
"""Stand-ins for the kiosk's devices that the client reaches over HTTP (none is here).

Each device listens on 127.0.0.1 on its own port (base port + offset), keeps its state,
answers from it and prints what it is asked:
  +1, +2   network relay boards 1 and 2  GET /status.xml[?r1=0|1&r2=0|1&pl1=1&pl2=1]
  +11, +12 routers with relay 1 and 2    GET /status, GET /set?state=on|off, GET /reset, POST /ubus (JSON-RPC)
  +21      UPS REST API                   POST /token, GET /status, /output, /powerbank, /powerService/[suppliers/ID]
                                          POST /powerService/suppliers/ID/actions/powerDown|powerCycle
                                          (powerDown of a group already down: 409)
  +31, +32 HikVision cameras 1 and 2      GET /ISAPI/System/status, PUT /ISAPI/Event/notification/httpHosts
  +41      Yoctopuce hub                  GET /functions, GET|POST /functions/NAME (the stubs' own protocol)
  +51      phone (local mode)             POST any path: a report; GET /reports: those received
"""
import argparse
import json
import re
import socket
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HIK_NS = "http://www.hikvision.com/ver20/XMLSchema"
LOCK = threading.Lock()


def log(device, text):
    print(f"[{device}] {text}", flush=True)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    device = None  # set per server

    def log_message(self, *args):
        pass

    def reply(self, status, body, content_type="application/json"):
        data = body.encode() if isinstance(body, str) else body
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length).decode() if length else ""

    def do_GET(self):
        self.handle_request("GET", "")

    def do_POST(self):
        self.handle_request("POST", self.body())

    def do_PUT(self):
        self.handle_request("PUT", self.body())

    def handle_request(self, method, body):
        url = urlparse(self.path)
        log(self.device.name, f"{method} {self.path} {body.strip()}".strip())
        with LOCK:
            status, answer, content_type = self.device.handle(method, url.path, parse_qs(url.query), body, self.headers)
        self.reply(status, answer, content_type)


class RelayBoard:
    def __init__(self, number):
        self.name = f"relay{number}"
        self.relays = {1: 0, 2: 0}

    def handle(self, method, path, query, body, headers):
        for r in (1, 2):
            if f"r{r}" in query:
                self.relays[r] = 1 if query[f"r{r}"][0] == "1" else 0
            if query.get(f"pl{r}") == ["1"]:
                previous = self.relays[r]
                self.relays[r] = 1
                threading.Timer(1.0, self.end_pulse, (r, previous)).start()
        xml = f"<?xml version=\"1.0\"?><datavalues><Monitor><Relay1>{self.relays[1]}</Relay1><Relay2>{self.relays[2]}</Relay2></Monitor></datavalues>"
        return 200, xml, "text/xml"

    def end_pulse(self, relay, previous):
        with LOCK:
            self.relays[relay] = previous
        log(self.name, f"pulse of relay {relay} ended")


class Router:
    def __init__(self, number, user, password):
        self.name = f"router{number}"
        self.user, self.password = user, password
        self.state = "on"
        self.sessions = set()
        self.port_resets = 0
        self.reboots = 0

    def handle(self, method, path, query, body, headers):
        if path == "/status":
            return 200, self.state, "text/plain"
        if path == "/set" and query.get("state", [""])[0] in ("on", "off"):
            self.state = query["state"][0]
            return 200, self.state, "text/plain"
        if path == "/reset":
            self.port_resets += 1
            return 200, f"port reset {self.port_resets}", "text/plain"
        if path == "/ubus" and method == "POST":
            call = json.loads(body)
            session, obj, proc, args = call["params"]
            if (obj, proc) == ("session", "login"):
                if args.get("username") != self.user or args.get("password") != self.password:
                    return 200, json.dumps({"jsonrpc": "2.0", "id": call.get("id"), "result": [6]}), "application/json"
                session = uuid.uuid4().hex
                self.sessions.add(session)
                result = [0, {"ubus_rpc_session": session, "timeout": 300}]
            elif session not in self.sessions:
                result = [6]  # access denied
            elif (obj, proc) == ("system", "reboot"):
                self.reboots += 1
                log(self.name, f"reboot {self.reboots}")
                result = [0, {"code": 0}]
            else:
                result = [3]  # method not found
            return 200, json.dumps({"jsonrpc": "2.0", "id": call.get("id"), "result": result}), "application/json"
        return 404, "not found", "text/plain"


class Ups:
    def __init__(self, user, password, mode):
        self.name = "ups"
        self.user, self.password, self.mode = user, password, mode
        self.tokens = set()
        self.suppliers = {"1": {"name": "Group 1", "on": True, "cycles": 0},
                          "2": {"name": "Group 2", "on": True, "cycles": 0}}

    def handle(self, method, path, query, body, headers):
        if path == "/token" and method == "POST":
            data = json.loads(body or "{}")
            if data.get("username") != self.user or data.get("password") != self.password:
                return 401, json.dumps({"error": "invalid_grant"}), "application/json"
            token = uuid.uuid4().hex
            self.tokens.add(token)
            return 200, json.dumps({"access_token": token, "token_type": "bearer"}), "application/json"
        if (headers.get("Authorization") or "").removeprefix("Bearer ") not in self.tokens:
            return 401, json.dumps({"error": "unauthorized"}), "application/json"
        on = sum(1 for s in self.suppliers.values() if s["on"])
        if path == "/status":
            return 200, json.dumps({"mode": self.mode}), "application/json"
        if path == "/output":
            return 200, json.dumps({"measures": {"activePower": 180 * on, "voltage": 230.4}}), "application/json"
        if path == "/powerbank":
            return 200, json.dumps({"status": {"health": "ok"}, "measures": {"remainingTime": 3600 if on else 5400}}), "application/json"
        if path == "/powerService/":
            members = [{"@id": f"/powerService/suppliers/{i}"} for i in self.suppliers]
            return 200, json.dumps({"suppliers": {"members": members}}), "application/json"
        m = re.fullmatch(r"/powerService/suppliers/(\w+)(/actions/(powerDown|powerCycle))?", path)
        if m and m.group(1) in self.suppliers:
            supplier = self.suppliers[m.group(1)]
            if m.group(3) == "powerDown" and method == "POST":
                if not supplier["on"]:
                    return 409, json.dumps({"error": "already powered down"}), "application/json"
                supplier["on"] = False
            elif m.group(3) == "powerCycle" and method == "POST":
                supplier["on"] = True
                supplier["cycles"] += 1
            return 200, json.dumps({"identification": {"name": supplier["name"]},
                                    "status": {"switchedOn": supplier["on"], "powerCycles": supplier["cycles"]}}), "application/json"
        return 404, json.dumps({"error": "not found"}), "application/json"


class Camera:
    def __init__(self, number, events):
        self.name = f"camera{number}"
        self.events = events
        self.started = time.time()

    def handle(self, method, path, query, body, headers):
        if path == "/ISAPI/System/status":
            uptime = int(time.time() - self.started)
            return 200, f'<?xml version="1.0" encoding="UTF-8"?><DeviceStatus version="2.0" xmlns="{HIK_NS}"><deviceUpTime>{uptime}</deviceUpTime></DeviceStatus>', "application/xml"
        if path == "/ISAPI/Event/notification/httpHosts" and method == "PUT":
            ip = re.search(r"<ipAddress>(.*?)</ipAddress>", body)
            port = re.search(r"<portNo>(\d+)</portNo>", body)
            if not ip or not port:
                return 200, self.status(path, 4, "Invalid XML Content"), "application/xml"
            threading.Thread(target=self.send_events, args=(ip.group(1), int(port.group(1))), daemon=True).start()
            return 200, self.status(path, 1, "OK"), "application/xml"
        return 404, self.status(path, 4, "Invalid Operation"), "application/xml"

    @staticmethod
    def status(path, code, text):
        return (f'<?xml version="1.0" encoding="UTF-8"?><ResponseStatus version="2.0" xmlns="{HIK_NS}"><requestURL>{path}</requestURL>'
                f'<statusCode>{code}</statusCode><statusString>{text}</statusString><subStatusCode>ok</subStatusCode></ResponseStatus>')

    def send_events(self, ip, port):
        time.sleep(1)
        for i in range(self.events):
            alert = (f'<?xml version="1.0" encoding="UTF-8"?><EventNotificationAlert version="2.0" xmlns="{HIK_NS}">'
                     f'<dateTime>{time.strftime("%Y-%m-%dT%H:%M:%S")}</dateTime><activePostCount>{i + 1}</activePostCount>'
                     f'<eventType>linedetection</eventType><eventState>active</eventState><eventDescription>linedetection alarm</eventDescription>'
                     f'</EventNotificationAlert>')
            request = (f"POST /HikVisionCallback HTTP/1.1\r\nHost: {ip}:{port}\r\nContent-Type: application/xml\r\n"
                       f"Content-Length: {len(alert)}\r\n\r\n{alert}")
            for attempt in range(10):
                try:
                    with socket.create_connection((ip, port), timeout=5) as s:
                        s.sendall(request.encode())
                        s.shutdown(socket.SHUT_WR)
                    log(self.name, f"line detection event {i + 1}/{self.events} sent to {ip}:{port}")
                    break
                except OSError as e:
                    log(self.name, f"event to {ip}:{port} failed ({e}), retrying")
                    time.sleep(1)


class YoctoHub:
    def __init__(self, functions):
        self.name = "yocto"
        self.functions = functions

    def handle(self, method, path, query, body, headers):
        if path == "/functions":
            return 200, json.dumps(self.functions), "application/json"
        m = re.fullmatch(r"/functions/(.+)", path)
        if m and m.group(1) in self.functions:
            function = self.functions[m.group(1)]
            if method == "POST":
                function["value"] = float(body) if function["type"] == "LightSensor" else int(body)
            return 200, json.dumps(function), "application/json"
        return 404, json.dumps({"error": "no such function"}), "application/json"


class Phone:
    def __init__(self):
        self.name = "phone"
        self.reports = []

    def handle(self, method, path, query, body, headers):
        if method == "GET" and path == "/reports":
            return 200, json.dumps(self.reports), "application/json"
        if method == "POST":
            self.reports.append(json.loads(body))
            return 200, json.dumps({"success": True}), "application/json"
        return 404, "not found", "text/plain"


def parse_functions(items):
    functions = {}
    for item in items:
        name, spec = item.split("=", 1)
        kind, value = spec.split(":", 1)
        functions[name] = {"type": kind, "value": float(value) if kind == "LightSensor" else int(value)}
    return functions


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--base-port", type=int, default=8100)
    parser.add_argument("--router-user", default="root")
    parser.add_argument("--router-password", default="router-secret")
    parser.add_argument("--ups-user", default="admin")
    parser.add_argument("--ups-password", default="ups-secret")
    parser.add_argument("--ups-mode", default="online")
    parser.add_argument("--camera-events", type=int, default=3, help="line detection events each camera sends after registration")
    parser.add_argument("--yocto", action="append", metavar="NAME=TYPE:VALUE",
                        help="a function of the Yoctopuce hub, TYPE AnButton or LightSensor")
    args = parser.parse_args()
    functions = parse_functions(args.yocto or ["liquidSensor=AnButton:120", "button1=AnButton:1000", "button2=AnButton:0",
                                               "button3=AnButton:1000", "button4=AnButton:0", "button5=AnButton:1000",
                                               "lightSensor=LightSensor:350"])
    devices = {1: RelayBoard(1), 2: RelayBoard(2),
               11: Router(1, args.router_user, args.router_password), 12: Router(2, args.router_user, args.router_password),
               21: Ups(args.ups_user, args.ups_password, args.ups_mode),
               31: Camera(1, args.camera_events), 32: Camera(2, args.camera_events),
               41: YoctoHub(functions), 51: Phone()}
    for offset, device in devices.items():
        server = ThreadingHTTPServer(("127.0.0.1", args.base_port + offset), type("H", (Handler,), {"device": device}))
        threading.Thread(target=server.serve_forever, daemon=True).start()
        log(device.name, f"listening on 127.0.0.1:{args.base_port + offset}")
    threading.Event().wait()


if __name__ == "__main__":
    main()
