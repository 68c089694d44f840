#!/usr/bin/env python3
"""Stand-in voor het controlepaneel van Energiebeheer (de echte server is hier niet te krijgen).
Dient POST /api/connect/submit op 127.0.0.1:POORT en kent de koppelcodes die op de opdrachtregel staan.
Een body die niet de JSON van het programma is: 400; een onbekende code: 403 met een korte melding;
de rest: 200, en de inzending als een JSON-regel op stdout.
Gebruik: python3 stubs/controlepaneel.py POORT CODE [CODE...]"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

CODES = set(sys.argv[2:])
VELDEN = {"ip", "type", "host", "ports"}


def geldig(d):
    return (isinstance(d, dict) and isinstance(d.get("code"), str) and isinstance(d.get("host"), str)
            and isinstance(d.get("devices"), list)
            and all(isinstance(a, dict) and set(a) == VELDEN and all(isinstance(v, str) for v in a.values())
                    for a in d["devices"]))


class Paneel(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/connect/submit":
            return self.antwoord(404, "Niet gevonden.")
        try:
            d = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            d = None
        if not geldig(d):
            return self.antwoord(400, "Ongeldige aanvraag.")
        if d["code"] not in CODES:
            return self.antwoord(403, "Onbekende koppelcode.")
        print(json.dumps(d, ensure_ascii=False), flush=True)
        self.antwoord(200, "OK")

    def antwoord(self, status, tekst):
        body = tekst.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Paneel).serve_forever()
