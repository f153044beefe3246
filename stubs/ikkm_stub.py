#!/usr/bin/env python3
"""Stand-in for the iKKM cash register (a device) that COM2IKKM drives over its web API.

A small HTTP server on 127.0.0.1:8080 that keeps the register's state in memory and answers the
form POSTs that IKKM.cs sends. It prints every request ("REQUEST <path> <fields>") and every
printed text ("PRINT <text>", the text as a JSON string) on its standard output.

Usage: python3 ikkm_stub.py [KEY]   (KEY: the web-api key it starts with, default 0)
"""
import json
import sys
import threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

KINDS = ("sale", "buy", "saleReturn", "buyReturn")
DETAILS = {"sale": "saleDetails", "buy": "buyDetails", "saleReturn": "saleReturnDetails", "buyReturn": "buyRetDetails"}
FISCAL = {"sale": "sales", "buy": "buy", "saleReturn": "saleReturn", "buyReturn": "buyReturn"}
CASH_OUT = ("buy", "saleReturn")      # documents that pay cash out of the drawer
TENDERS = ("cash", "bank", "tara", "credit")


def money(value):
    """Sums go out as strings with a dot and two decimals."""
    return "%.2f" % value


class Register:
    def __init__(self, key):
        self.lock = threading.Lock()
        self.key = key
        self.shift_open = False
        self.shift_id = 0
        self.date_open = datetime.now()
        self.cheques = 0
        self.cash = 0.0
        self.fiscal = {kind: 0.0 for kind in KINDS}
        self.new_shift_totals()

    def new_shift_totals(self):
        self.details = {kind: {tender: 0.0 for tender in ("sum",) + TENDERS} for kind in KINDS}
        self.cash_in = 0.0
        self.cash_out = 0.0

    def open_shift(self):
        if not self.shift_open:
            self.shift_open = True
            self.shift_id += 1
            self.date_open = datetime.now()
            self.new_shift_totals()

    def next_key(self):
        self.key += 1
        return self.key

    def printed(self, text):
        print("PRINT " + json.dumps(text), flush=True)

    def info(self, minimum):
        if minimum:
            return {"lastClosedChequeId": self.cheques}
        minutes = int((datetime.now() - self.date_open).total_seconds() // 60) if self.shift_open else 0
        return {"currentShiftStatus": "opened" if self.shift_open else "closed",
                "shiftOpenedMinutes": minutes, "currentShiftID": self.shift_id,
                "factorySerialNumber": "000123456789", "lastClosedChequeId": self.cheques,
                "cashWeHave": money(self.cash)}

    def report(self):
        report = {"shiftState": "opened" if self.shift_open else "closed",
                  "dateOpen": self.date_open.strftime("%Y-%m-%dT%H:%M:%S"), "shiftId": self.shift_id,
                  "cashWeHave": money(self.cash), "cashInTotal": money(self.cash_in),
                  "cashOutTotal": money(self.cash_out),
                  "fiscalData": {FISCAL[kind]: money(self.fiscal[kind]) for kind in KINDS}}
        for kind in KINDS:
            report[DETAILS[kind]] = {name: money(value) for name, value in self.details[kind].items()}
        return report

    def document(self, kind, fields):
        total = float(fields[kind])
        paid = {tender: float(fields.get(tender, 0)) for tender in TENDERS}
        noncash = paid["bank"] + paid["tara"] + paid["credit"]
        if sum(paid.values()) < total - 0.005:
            return -10
        if noncash > total + 0.005:
            return -13
        cash = total - noncash            # what the drawer takes in or pays out; the rest is change
        if kind in CASH_OUT and cash > self.cash + 0.005:
            return -15
        self.open_shift()
        details = self.details[kind]
        details["sum"] += total
        details["cash"] += cash
        for tender in ("bank", "tara", "credit"):
            details[tender] += paid[tender]
        self.fiscal[kind] += total
        self.cash += -cash if kind in CASH_OUT else cash
        self.cheques += 1
        self.printed(fields.get("print", ""))
        return self.next_key()

    def handle(self, command, query, fields):
        if command == "apicheck":
            return 0
        if command == "dump/table/shifts/0/report":
            if fields.get("key") != str(self.key):
                return {"auth": "wrong key"}
            return self.report()
        if fields.get("key") != str(self.key):
            return -1
        if command == "apicheck/getInfo":
            return self.info(fields.get("show") == "minimum")
        if command in ("api", "apiprint"):
            for kind in KINDS:
                if kind in fields:
                    return self.document(kind, fields)
            self.printed(fields.get("print", ""))
            return 0
        if command in ("apideposit", "apiwithdraw"):
            cash = float(fields["cash"])
            if command == "apiwithdraw":
                if cash > self.cash + 0.005:
                    return -15
                self.open_shift()
                self.cash -= cash
                self.cash_out += cash
            else:
                self.open_shift()
                self.cash += cash
                self.cash_in += cash
            return self.next_key()
        if command == "apixreport":
            self.printed("--x-report--")
            return 0
        if command == "apizreport":
            self.printed("--z-report--")
            self.shift_open = False
            return 0
        if command == "apimanage":
            print("MANAGE " + query, flush=True)
            return 0
        return -8                          # unknown method


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"         # WebClient sends Expect: 100-continue

    def do_POST(self):
        path, _, query = self.path.partition("?")
        command = path.strip("/")
        length = int(self.headers.get("Content-Length", 0))
        body = self.rfile.read(length).decode("utf-8")
        fields = {name: values[0] for name, values in parse_qs(body, keep_blank_values=True).items()}
        print("REQUEST " + command + " " + json.dumps(fields), flush=True)
        with register.lock:
            answer = register.handle(command, query, fields)
        data = (json.dumps(answer) if isinstance(answer, dict) else str(answer)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    register = Register(int(sys.argv[1]) if len(sys.argv) > 1 else 0)
    server = ThreadingHTTPServer(("127.0.0.1", 8080), Handler)
    print("iKKM stand-in on 127.0.0.1:8080, key %d" % register.key, flush=True)
    server.serve_forever()
