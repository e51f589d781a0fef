#!/usr/bin/env python3
"""Stand-in (not the vendor's service) for the vendor's web services that GeneralVBHelper calls:
the notification portal (NotificationService) and the tax organisation relay (TaxOrgService).

An HTTP proxy on 127.0.0.1:PORT (port from the command line): Mono reaches it through http_proxy
(or WebRequest.DefaultWebProxy), so it gets absolute-URI requests. It answers
  POST http://portal.vendor.example:8003/api/Notification/GetByPlaceOfNotificationKey
    with the notifications that notifications.json (beside this file) keeps for the posted
    notificationPlace {releaseKey, displayKey} ([] for keys it has none for);
  POST http://taxapi.vendor.example/api/TaxOrg/Enqueue      any JSON -> {"referenceNumber", "status": "QUEUED"}
                                          /Inquiry      {"referenceNumber"} -> {"referenceNumber", "status", "data": what was enqueued}
                                          /BulkEnqueue  [JSON, ...] -> [Enqueue answer, ...]
                                          /BulkInquiry  [{"referenceNumber"}, ...] -> [Inquiry answer, ...]
    keeping what is enqueued in memory under a fresh reference ("NOT_FOUND" for an unknown one).
An https request comes as CONNECT: it answers 200 and speaks TLS in the tunnel with vendor_web_stub.crt
(made for portal.vendor.example and taxapi.vendor.example; its key beside it), then serves the one request
in it the same way. Mono checks that certificate: trust it once with `cert-sync --user stubs/vendor_web_stub.crt`
(the tests' fixture does). Other hosts or paths: 404; a body that is not the JSON asked for: 400.
Run: python3 stubs/vendor_web_stub.py 8118   then   http_proxy=http://127.0.0.1:8118 mono ...
"""
import json
import os
import ssl
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
NOTIFICATIONS = os.path.join(HERE, "notifications.json")
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(os.path.join(HERE, "vendor_web_stub.crt"), os.path.join(HERE, "vendor_web_stub.key"))
PORTAL = ("portal.vendor.example:8003", "/api/Notification/GetByPlaceOfNotificationKey")
TAX_HOST, TAX_PATH = "taxapi.vendor.example", "/api/TaxOrg/"

queue = {}
lock = threading.Lock()


def notifications(body):
    place = body["notificationPlace"]
    with open(NOTIFICATIONS, encoding="utf-8") as f:
        kept = json.load(f)["kept"]
    return next((k["notifications"] for k in kept
                 if k["releaseKey"] == place["releaseKey"] and k["displayKey"] == place["displayKey"]), [])


def enqueue(item):
    reference = uuid.uuid4().hex
    with lock:
        queue[reference] = item
    return {"referenceNumber": reference, "status": "QUEUED"}


def inquiry(item):
    reference = item["referenceNumber"]
    with lock:
        found = reference in queue
        data = queue.get(reference)
    return {"referenceNumber": reference, "status": "QUEUED" if found else "NOT_FOUND", "data": data}


def each(one):
    def run(items):
        if not isinstance(items, list):
            raise TypeError("a JSON array is asked for")
        return [one(i) for i in items]
    return run


TAX = {"Enqueue": enqueue, "Inquiry": inquiry, "BulkEnqueue": each(enqueue), "BulkInquiry": each(inquiry)}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers Expect: 100-continue, keeps connections alive

    def answer(self, status, value=None):
        data = b"" if value is None else json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        if isinstance(self.connection, ssl.SSLSocket):
            self.send_header("Connection", "close")  # a tunnel a request: each https call shows its certificate check
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def do_POST(self):
        url = urlsplit(self.path)
        host, path = url.netloc or self.headers.get("Host", ""), url.path
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if (host, path) == PORTAL:
            work = notifications
        elif host == TAX_HOST and path.startswith(TAX_PATH) and path[len(TAX_PATH):] in TAX:
            work = TAX[path[len(TAX_PATH):]]
        else:
            return self.answer(404)
        try:
            value = work(json.loads(body.decode("utf-8-sig")))
        except (ValueError, KeyError, TypeError) as e:
            return self.answer(400, {"message": "bad request: %s" % e})
        self.answer(200, value)

    def do_GET(self):
        self.answer(404)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.daemon_threads = True
    print("vendor web stand-in listening on 127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
