# Stand-in für den Spielserver: beantwortet nur GET /sprach/pos?code=...,
# wie GarbeVo es abfragt. Die Spieler stehen in spieler.json neben dieser
# Datei (Zugangscode -> Antwort); sie wird bei jeder Anfrage neu gelesen.
#
#   python3 stubs/spielserver.py [PORT]      (ohne Angabe: 8080, nur 127.0.0.1)

import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SPIELER = os.path.join(os.path.dirname(os.path.abspath(__file__)), "spieler.json")


class Anfrage(BaseHTTPRequestHandler):
    def do_GET(self):
        teile = urlsplit(self.path)
        if teile.path != "/sprach/pos":
            return self.antworten(404, {"fehler": "unbekannt"})
        code = parse_qs(teile.query).get("code", [""])[0].strip()
        if not code:
            return self.antworten(400, {"fehler": "code fehlt"})
        with open(SPIELER, encoding="utf-8") as datei:
            spieler = json.load(datei)
        if code not in spieler:
            return self.antworten(403, {"fehler": "code unbekannt"})
        self.antworten(200, spieler[code])

    def antworten(self, status, inhalt):
        daten = json.dumps(inhalt, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(daten)))
        self.end_headers()
        self.wfile.write(daten)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    print("Spielserver-Stand-in auf http://127.0.0.1:%d/sprach/pos?code=" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Anfrage).serve_forever()
