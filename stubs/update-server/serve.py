#!/usr/bin/env python3
"""Stand-in for the BraveLix update server (not the real one).

Serves one folder over HTTP on 127.0.0.1, the way Updater reads it: the folder holds
versao.txt (the newest version, e.g. "1.32.0") and BraveLixSetup.exe (the full installer).
Point BraveLix at it with servidorAtualizacoes = http://127.0.0.1:PORT/ in BraveLix.exe.config.

    python3 stubs/update-server/serve.py FOLDER [PORT]
"""
import functools
import http.server
import sys

folder = sys.argv[1] if len(sys.argv) > 1 else "."
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
    print("Servidor de atualizações em http://127.0.0.1:%d/ servindo %s" % (port, folder), flush=True)
    server.serve_forever()
