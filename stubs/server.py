#!/usr/bin/env python3
"""Stand-in for the launcher's control server and the game's download host, which can't be had here.

It listens on 127.0.0.1:8086 and takes proxy-form requests (an absolute URL in the request line), so
the launcher reaches it unchanged when started with http_proxy=http://127.0.0.1:8086.
- GET /XControl/v2/servlet/DeviceInit?...: registers the device and answers its device mark (the one
  sent, else one made from the mac); refuses a request without a mac.
- GET /XControl/v1/qqCheck?...: records the event in stubs/control-server.log and answers result 1.
- any other GET: a file of stubs/www/ by the URL's path, with Range requests (206), 404 for a missing
  file, sent at about 1 MB/s.
"""
import hashlib, json, os, sys, time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
WWW = os.path.join(HERE, 'www')
LOG = os.path.join(HERE, 'control-server.log')
RATE = 1024 * 1024


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self, code, body, headers=()):
        self.send_response(code)
        self.send_header('Content-Length', str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if url.path.endswith('/v2/servlet/DeviceInit'):
            mac = query.get('mac', '')
            if not mac:
                reply = {'result': 0, 'args': {'error_msg': 'mac is missing'}}
            else:
                mark = query.get('device_mark') or hashlib.md5(mac.encode()).hexdigest()
                reply = {'result': 1, 'ts': int(time.time() * 1000), 'args': {'device_mark': mark}}
            self.record('DeviceInit', query)
            self.answer(200, json.dumps(reply).encode())
        elif url.path.endswith('/v1/qqCheck'):
            self.record('qqCheck', query)
            self.answer(200, b'{"result":1}')
        else:
            self.send_file(os.path.join(WWW, url.path.lstrip('/')))

    def record(self, kind, query):
        with open(LOG, 'a', encoding='utf-8') as log:
            log.write('%s %s %s\n' % (time.strftime('%H:%M:%S'), kind, json.dumps(query, ensure_ascii=False)))

    def send_file(self, path):
        if not os.path.isfile(path):
            self.answer(404, b'not found')
            return
        size = os.path.getsize(path)
        start, code, headers = 0, 200, []
        ranged = self.headers.get('Range', '')
        if ranged.startswith('bytes='):
            start = int(ranged[6:].split('-')[0])
            if start >= size:
                self.answer(416, b'', [('Content-Range', 'bytes */%d' % size)])
                return
            code = 206
            headers.append(('Content-Range', 'bytes %d-%d/%d' % (start, size - 1, size)))
        self.send_response(code)
        self.send_header('Content-Length', str(size - start))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        with open(path, 'rb') as f:
            f.seek(start)
            while True:
                chunk = f.read(RATE // 20)
                if not chunk:
                    break
                self.wfile.write(chunk)
                time.sleep(0.05)

    def log_message(self, fmt, *args):
        sys.stderr.write('%s %s\n' % (self.address_string(), fmt % args))


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8086
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
