"""Stand-in for the remote scene server: the manifest lists up to three images from a folder
(16:9 PNG or JPEG, 1280x720 to 4096 wide), each with its SHA-256, byte count, type and the
dimensions read from the file, due from the time the file was last written, and serves each
image under its digest. A relay session's token is required (401 otherwise)."""
import hashlib, json, os, struct, time

PREFIX = '/app/api/wallpaper-public'
STYLES = ('original', 'dawn', 'autumn', 'winter')


def dimensions(data):
    """The image type and size from a PNG header or a JPEG start-of-frame marker."""
    if data.startswith(b'\x89PNG\r\n\x1a\n'):
        width, height = struct.unpack('>II', data[16:24])
        return 'image/png', width, height
    if data.startswith(b'\xff\xd8'):
        at = 2
        while at + 9 < len(data):
            marker, length = data[at + 1], struct.unpack('>H', data[at + 2:at + 4])[0]
            if marker in (0xC0, 0xC1, 0xC2):
                height, width = struct.unpack('>HH', data[at + 5:at + 9])
                return 'image/jpeg', width, height
            at += 2 + length
    return None, 0, 0


class Scenes:
    def __init__(self, folder, relay):
        self.folder = folder
        self.relay = relay

    def images(self):
        """(digest, data, mime, width, height, written) for each image of the folder, oldest first."""
        found = []
        for name in sorted(os.listdir(self.folder)) if self.folder else []:
            path = os.path.join(self.folder, name)
            with open(path, 'rb') as file:
                data = file.read()
            mime, width, height = dimensions(data)
            if mime:
                found.append((hashlib.sha256(data).hexdigest(), data, mime, width, height, int(os.path.getmtime(path) * 1000)))
        return sorted(found, key=lambda image: image[5])[-3:]

    def handle(self, method, path, headers, body):
        if not path.startswith(PREFIX) or method != 'GET':
            return 404, 'application/json', b'{}'
        with self.relay.lock:
            session, _ = self.relay.session(headers)
        if session is None:
            return 401, 'application/json', b'{}'
        route = path[len(PREFIX):]
        now = int(time.time() * 1000)
        images = self.images()
        if route == '/scenes':
            scenes = [{'id': hashlib.sha256(('scene:' + digest).encode()).hexdigest(), 'createdAt': min(written, now),
                       'activateAt': min(written, now), 'style': STYLES[index % len(STYLES)],
                       'assets': [{'role': 'main', 'sha256': digest, 'bytes': len(data), 'mime': mime, 'width': width, 'height': height}]}
                      for index, (digest, data, mime, width, height, written) in enumerate(images)]
            return 200, 'application/json', json.dumps({'version': 1, 'serverTime': now, 'intervalMs': 1_800_000, 'scenes': scenes}).encode()
        for digest, data, mime, *_ in images:
            if route == f'/scene/{digest}/main':
                return 200, mime, data
        return 404, 'application/json', b'{}'
