#!/usr/bin/env python3
"""Stand-ins for the servers the program calls, which cannot be had here: one HTTPS server on
127.0.0.1:443 (stubs/hosts.sh points the host names here and makes Mono trust its certificate)
that hands each request to the stand-in for its host name:

  relay.example       stubs/relay.py    the anonymous world's relay
  updates.example     stubs/updates.py  the update description and setup file
  wallpapers.example  stubs/scenes.py   the remote scene manifest and images

  python3 stubs/serve.py [--setup SETUP.exe] [--scenes FOLDER]
"""
import argparse, json, os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

here = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, here)


class Request(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self):
        host = (self.headers.get('Host') or '').split(':')[0]
        length = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(length) if length else b''
        site = self.server.sites.get(host)
        status, kind, data = site.handle(self.command, self.path, self.headers, body) if site else (404, 'application/json', b'{}')
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = answer

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--setup', help='the setup file the update server offers')
    parser.add_argument('--scenes', help='a folder of scene images the scene server offers')
    parser.add_argument('--port', type=int, default=443)
    options = parser.parse_args()
    import relay, updates, scenes
    server = ThreadingHTTPServer(('127.0.0.1', options.port), Request)
    world = relay.Relay()
    # The scene server takes the relay's session tokens.
    server.sites = {
        'relay.example': world,
        'updates.example': updates.Updates(options.setup),
        'wallpapers.example': scenes.Scenes(options.scenes, world),
    }
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(here, 'certs', 'server.crt'), os.path.join(here, 'certs', 'server.key'))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print('serving', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
