#!/usr/bin/env python3
"""Stand-in for the weather server the program asks: an HTTP proxy on 127.0.0.1 that the
program's requests reach through http_proxy. It answers any other request (the connection probe)
with 200, and a forecast request (forecastrss?p=LOCATION) with an RSS item whose
yweather:condition carries the location's code and Fahrenheit temperature from the table file:
one 'LOCATION CODE TEMPERATURE' line a location, read afresh at each request. An unknown location
gets 404.

Usage: weather.py PORT [TABLE]   (TABLE defaults to weather.txt beside this file)
"""
import http.server
import os
import sys
from urllib.parse import parse_qs, urlsplit

TABLE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "weather.txt")
RSS = """<?xml version="1.0" encoding="UTF-8"?>
<rss version="2.0" xmlns:yweather="http://xml.weather.yahoo.com/ns/rss/1.0">
<channel><title>Weather for {0}</title><item><title>Conditions for {0}</title>
<yweather:condition text="" code="{1}" temp="{2}" /></item></channel></rss>
"""


def lookup(location):
    with open(TABLE) as table:
        for line in table:
            parts = line.split()
            if len(parts) == 3 and parts[0] == location:
                return parts[1], parts[2]
    return None


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.endswith("/forecastrss"):
            location = parse_qs(url.query).get("p", [""])[0]
            found = lookup(location)
            if not found:
                self.send_error(404, "Unknown location " + location)
                return
            body = RSS.format(location, *found).encode()
            kind = "text/xml"
        else:
            body, kind = b"<html><body>ok</body></html>", "text/html"
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        print("[weather] " + fmt % args, flush=True)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
