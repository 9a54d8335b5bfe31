"""Stand-in for the update server: it serves the update description of the setup file it holds,
with the version read from the file's version resource and the byte count and SHA-256 computed
from its bytes, and the file itself under the name the description gives."""
import hashlib, json, struct


def file_version(data):
    """The file version from the PE version resource (VS_FIXEDFILEINFO), as X.Y.Z."""
    at = data.find(struct.pack('<I', 0xFEEF04BD))
    if at < 0:
        raise ValueError('no version resource')
    high, low = struct.unpack_from('<II', data, at + 8)
    return f'{high >> 16}.{high & 0xFFFF}.{low >> 16}'


class Updates:
    def __init__(self, setup):
        self.setup = setup

    def handle(self, method, path, headers, body):
        if method != 'GET' or not self.setup:
            return 404, 'application/json', b'{}'
        # Read on every request, so a replaced file is described as it is now.
        with open(self.setup, 'rb') as file:
            data = file.read()
        version = file_version(data)
        name = f'evveZo-Worlds-{version}-Setup.exe'
        if path == '/downloads/worlds-update.json':
            description = {'version': version, 'file': name, 'bytes': len(data), 'sha256': hashlib.sha256(data).hexdigest()}
            return 200, 'application/json', json.dumps(description).encode()
        if path == '/downloads/' + name:
            return 200, 'application/octet-stream', data
        return 404, 'application/json', b'{}'
