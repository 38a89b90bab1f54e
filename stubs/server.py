#!/usr/bin/env python3
# Stand-in for the local game server, a separate program not here: answers proxy requests on
# the loopback port that ProxyController names, with FOLDER/<host>/<path>, 404 for a missing file.
# Usage: server.py FOLDER
import os, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

class Handler(BaseHTTPRequestHandler):
	def do_GET(self):
		url = urllib.parse.urlsplit(self.path)
		name = os.path.join(sys.argv[1], url.hostname or "", urllib.parse.unquote(url.path).lstrip("/"))
		if not os.path.isfile(name):
			self.send_error(404)
			return
		with open(name, "rb") as f:
			data = f.read()
		self.send_response(200)
		self.send_header("Content-Length", str(len(data)))
		self.end_headers()
		self.wfile.write(data)

	do_POST = do_GET

ThreadingHTTPServer(("127.0.0.1", 8000), Handler).serve_forever()
