#!/usr/bin/env python3
"""Stand-in for the product's own backend and data servers (not the real services).

Serves on 127.0.0.1 (port from the first argument, 8765 by default):
  GET  /<path>         files from stubs/dane/<path> (card, hero, build and update data made for it)
  POST /raport         error reports, POST /opinia feedback: a JSON object, kept in stubs/odebrane/
  POST /licencja...    licence checks: always refused
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TU = os.path.dirname(os.path.abspath(__file__))
DANE = os.path.join(TU, "dane")
ODEBRANE = os.environ.get("ODEBRANE", os.path.join(TU, "odebrane"))


class Obsluga(BaseHTTPRequestHandler):
    def odpowiedz(self, kod, tresc, typ="application/json"):
        dane = tresc if isinstance(tresc, bytes) else json.dumps(tresc).encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", typ)
        self.send_header("Content-Length", str(len(dane)))
        self.end_headers()
        self.wfile.write(dane)

    def do_GET(self):
        sciezka = os.path.normpath(os.path.join(DANE, self.path.split("?")[0].lstrip("/")))
        if not sciezka.startswith(DANE + os.sep) or not os.path.isfile(sciezka):
            return self.odpowiedz(404, {"ok": False, "powod": "brak pliku"})
        with open(sciezka, "rb") as f:
            self.odpowiedz(200, f.read(), "application/octet-stream")

    def do_POST(self):
        droga = self.path.split("?")[0].rstrip("/")
        tekst = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if droga.startswith("/licencja"):
            return self.odpowiedz(200, {"ok": False, "powod": "licencja odrzucona"})
        if droga not in ("/raport", "/opinia"):
            return self.odpowiedz(404, {"ok": False, "powod": "nieznana droga"})
        try:
            wpis = json.loads(tekst.decode("utf-8"))
            if not isinstance(wpis, dict):
                raise ValueError("to nie obiekt")
        except ValueError as e:
            return self.odpowiedz(400, {"ok": False, "powod": "zly JSON: %s" % e})
        os.makedirs(ODEBRANE, exist_ok=True)
        with open(os.path.join(ODEBRANE, droga.strip("/") + ".jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps(wpis, ensure_ascii=False) + "\n")
        self.odpowiedz(200, {"ok": True})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Obsluga).serve_forever()
