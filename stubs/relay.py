"""Stand-in for the anonymous world's relay. Sessions get a 48-hex token that expires; signals
become events with rising ids that expire after eight seconds; /events answers the events after a
cursor with the server time; /direction answers the plan of the current half hour (and its
visuals, built from the signals sent in it). A token is required where the client sends one: an
unknown or expired one gets 401, and a second signal within two seconds of a session's last gets
429. Every answer is computed from the requests and this state."""
import hashlib, json, secrets, threading, time
from urllib.parse import urlsplit, parse_qs

PREFIX = '/app/api/wallpaper-public'
SESSION_MS = 300_000
EVENT_MS = 8_000
SIGNAL_GAP_MS = 2_000
WINDOW_MS = 1_800_000
KINDS = ('wink', 'firefly', 'ember')
VIEWS = ('valley', 'canopy', 'river', 'hearth')
LIVES = ('quiet', 'birds', 'fireflies', 'lanterns', 'mist')
EFFECTS = ('lanterns', 'courier', 'breeze', 'river', 'aurora', 'quiet')


def now():
    return int(time.time() * 1000)


def answer(status, value):
    return status, 'application/json', json.dumps(value).encode()


class Relay:
    def __init__(self):
        self.lock = threading.Lock()
        self.sessions = {}  # token -> {'expires': ms, 'last_signal': ms}
        self.events = []    # {'id', 'kind', 'expiresAt', 'at', 'source'}, until they expire
        self.signals = []   # the same, for the current half hour
        self.next_id = 1

    def session(self, headers):
        """The live session for the request's token, or None."""
        token = headers.get('X-Wallpaper-Token') or ''
        session = self.sessions.get(token)
        if session is None or session['expires'] <= now():
            self.sessions.pop(token, None)
            return None, token
        return session, token

    def handle(self, method, path, headers, body):
        url = urlsplit(path)
        if not url.path.startswith(PREFIX):
            return answer(404, {})
        route = url.path[len(PREFIX):]
        with self.lock:
            at = now()
            self.events = [event for event in self.events if event['expiresAt'] > at]
            if method == 'POST' and route == '/session':
                token = secrets.token_hex(24)
                self.sessions[token] = {'expires': at + SESSION_MS, 'last_signal': -SIGNAL_GAP_MS}
                return answer(200, {'token': token, 'expiresAt': at + SESSION_MS, 'serverTime': at, 'cursor': self.next_id - 1})
            session, token = self.session(headers)
            if session is None:
                return answer(401, {'error': 'unknown token'})
            if method == 'POST' and route == '/signals':
                try:
                    kind = json.loads(body or b'{}').get('kind')
                except ValueError:
                    kind = None
                if kind not in KINDS:
                    return answer(400, {'error': 'unknown kind'})
                if at - session['last_signal'] < SIGNAL_GAP_MS:
                    return answer(429, {'error': 'too fast'})
                session['last_signal'] = at
                event = {'id': self.next_id, 'kind': kind, 'expiresAt': at + EVENT_MS, 'at': at,
                         'source': hashlib.sha256(token.encode()).hexdigest()[:16]}
                self.next_id += 1
                self.events.append(event)
                self.signals = [signal for signal in self.signals if signal['at'] >= self.window(at)[0]] + [event]
                return answer(200, {'event': self.public(event), 'serverTime': at})
            if method == 'GET' and route == '/events':
                try:
                    after = int(parse_qs(url.query).get('after', ['0'])[0])
                except ValueError:
                    return answer(400, {'error': 'bad cursor'})
                newer = [self.public(event) for event in self.events if event['id'] > after][:48]
                # A full batch moves the cursor only as far as it reaches.
                cursor = newer[-1]['id'] if len(newer) == 48 else self.next_id - 1
                return answer(200, {'serverTime': at, 'cursor': cursor, 'events': newer})
            if method == 'GET' and route == '/direction':
                return answer(200, {'serverTime': at, 'plan': self.plan(at), 'visuals': self.visuals(at)})
            return answer(404, {})

    @staticmethod
    def public(event):
        return {'id': event['id'], 'kind': event['kind'], 'expiresAt': event['expiresAt']}

    @staticmethod
    def window(at):
        starts = at - at % WINDOW_MS
        digest = hashlib.sha256(str(starts).encode()).digest()
        return starts, digest

    def plan(self, at):
        starts, digest = self.window(at)
        chapters = [{'view': VIEWS[digest[i] % len(VIEWS)], 'life': LIVES[digest[i + 6] % len(LIVES)],
                     'energy': round(digest[i + 12] / 255, 3)} for i in range(6)]
        return {'version': 1, 'id': digest.hex()[:16], 'startsAt': starts, 'endsAt': starts + WINDOW_MS,
                'seed': int.from_bytes(digest[:4], 'big'), 'chapters': chapters}

    def visuals(self, at):
        """One effect for each of the last six signals of this half hour, placed where it was sent."""
        starts, digest = self.window(at)
        sent = [event for event in self.signals if event['at'] >= starts][-6:]
        effects = [{'kind': EFFECTS[event['id'] % len(EFFECTS)], 'zone': event['id'] % 12,
                    'at': min(1620, (event['at'] - starts) // 1000), 'duration': 30 + event['id'] % 151,
                    'strength': round(0.05 + (event['id'] % 31) / 100, 2), 'source': event['source']} for event in sent]
        return {'version': 2, 'startsAt': starts, 'endsAt': starts + WINDOW_MS,
                'seed': int.from_bytes(digest[4:8], 'big'), 'effects': effects}
