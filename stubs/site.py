#!/usr/bin/env python3
"""Stand-in for FEZPanel's update site (Updater.UpdateURL) and the SDK version service (SDK's
TinyAPI), not part of FEZPanel: neither can be reached here. The program reaches it as its HTTP
proxy (http_proxy), so it sees the code's own URLs, whole, in the request line.

Usage: site.py PORT FOLDER   (bound to 127.0.0.1; PORT 0 takes a free port, and the first line
printed ends with the address)
  UPDATE_URL + FEZPanel.exe, changelog.txt: those files of FOLDER
  UPDATE_URL + md5.txt: the MD5 of FOLDER/FEZPanel.exe in the form Updater.GetSelfMD5 gives
  SDK_API + release-sdk-version or beta-sdk-version: FOLDER/release-sdk-version.txt or
  beta-sdk-version.txt
  anything else: 404
"""
import hashlib, http.server, os, sys

UPDATE_URL = 'http://updates.example/downloads/tinyclr/fez-panel/'
SDK_API = 'http://www.tinyclr.com/api.php?query='


class Site(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        folder = self.server.folder
        name = None
        if self.path in (UPDATE_URL + 'FEZPanel.exe', UPDATE_URL + 'changelog.txt', UPDATE_URL + 'md5.txt'):
            name = self.path[len(UPDATE_URL):]
        elif self.path in (SDK_API + 'release-sdk-version', SDK_API + 'beta-sdk-version'):
            name = self.path[len(SDK_API):] + '.txt'
        path = os.path.join(folder, 'FEZPanel.exe' if name == 'md5.txt' else name or '')
        if name is None or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as f:
            body = f.read()
        if name == 'md5.txt':
            body = '-'.join('%02X' % b for b in hashlib.md5(body).digest()).encode()
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        print(format % args, flush=True)


def main():
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Site)
    server.folder = sys.argv[2]
    print('site ready on http://127.0.0.1:%d' % server.server_port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
