#!/usr/bin/env python3
"""Small working replacement of the restaurant's DorreVel server (a PHP application that cannot be
had here), for runs and tests of the Windows client off Windows. It answers what the client calls
(api/client.php: verify, print_jobs, print_done, print_fail, print_test; the screen launch and the
screen pages; api/device-pair.php) and what a restaurant's admin does (admin/order, admin/pair,
admin/approve, admin/reject, admin/revoke, admin/state). State lives in memory; every request is
logged on standard output.

    python3 stubs/server/server.py [--port 8080] [--data stubs/server/restaurant.json]
"""
import argparse, datetime, http.cookies, http.server, json, os, random, secrets, struct, sys, threading, urllib.parse, zlib

SCREEN_PAGES = {'cashier': 'kasa.php', 'kitchen': 'mutfak.php', 'bar': 'bar.php'}
SCREEN_NAMES = {'cashier': 'Kasa', 'kitchen': 'Mutfak', 'bar': 'Bar'}


def logo_png():
    """A small two-colour PNG, made here so that no binary file is shipped."""
    width, height = 96, 48
    rows = b''.join(b'\0' + b''.join(b'\xd9\xb5\x7a' if (x // 12 + y // 12) % 2 else b'\x08\x13\x1e' for x in range(width)) for y in range(height))
    def chunk(kind, data):
        return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data) & 0xffffffff)
    return b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0)) + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b'')


def money(value):
    whole, cents = divmod(round(value * 100), 100)
    return '{:,}'.format(whole).replace(',', '.') + ',' + '%02d' % cents + ' ₺'


class Restaurant:
    def __init__(self, data):
        self.lock = threading.Lock()
        self.name = data['restaurant']['name']
        self.logo = data['restaurant'].get('logo') or 'uploads/logo.png'
        self.version = data.get('server_version', '1.0.0')
        self.screens = {s['token']: dict(s, revoked=False, ready=None, printer=None) for s in data['screens']}
        self.sessions = {}
        self.jobs = []
        self.pairings = []
        self.box_tests = []

    def live(self, token):
        screen = self.screens.get(token or '')
        return screen if screen and not screen['revoked'] else None

    def order(self, base, token, table, items):
        screen = self.live(token)
        if not screen:
            return None
        total = 0.0
        lines = [{'image': base + self.logo, 'align': 'center'},
                 {'text': self.name, 'align': 'center', 'bold': True, 'size': 2},
                 {'left': 'Masa', 'right': str(table)},
                 {'left': 'Tarih', 'right': datetime.datetime.now().strftime('%d.%m.%Y %H:%M')},
                 {'rule': True}]
        for item in items:
            qty, price = int(item.get('qty', 1)), float(item.get('price', 0))
            total += qty * price
            lines.append({'cols': [{'text': str(qty), 'w': 12}, {'text': item['name'], 'w': 58},
                                   {'text': money(qty * price), 'align': 'right', 'w': 30}]})
        lines += [{'rule': True}, {'left': 'TOPLAM', 'right': money(total), 'bold': True, 'fill': True}]
        job = {'id': len(self.jobs) + 1, 'token': token, 'paper_width': screen['print'].get('paper_width', 80),
               'lines': lines, 'status': 'queued', 'error': None}
        self.jobs.append(job)
        return job['id']


class Handler(http.server.BaseHTTPRequestHandler):
    server_version = 'DorreVelStandIn/1.0'
    # HTTP/1.1 answers the "Expect: 100-continue" that Mono's client sends with every POST, and
    # keeps connections open; every response carries its Content-Length.
    protocol_version = 'HTTP/1.1'

    def log_message(self, fmt, *args):
        sys.stdout.write('%s %s\n' % (self.address_string(), fmt % args))
        sys.stdout.flush()

    @property
    def base(self):
        return 'http://' + (self.headers.get('Host') or '127.0.0.1:%d' % self.server.server_port) + '/'

    def send(self, status, body=b'', kind='application/json; charset=utf-8', headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body, ensure_ascii=False).encode('utf-8')
        elif isinstance(body, str):
            body = body.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def page(self, status, title, text):
        self.send(status, '<!DOCTYPE html><html lang="tr"><head><meta charset="utf-8"><title>%s</title></head><body><h1>%s</h1><p>%s</p></body></html>'
                  % (title, title, text), 'text/html; charset=utf-8')

    def body(self):
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8')
        if 'json' in (self.headers.get('Content-Type') or '') or raw.lstrip().startswith('{'):
            try:
                return json.loads(raw or '{}')
            except ValueError:
                return {}
        return {k: v[0] for k, v in urllib.parse.parse_qs(raw, keep_blank_values=True).items()}

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        db = self.server.db
        with db.lock:
            if url.path == '/' + db.logo:
                return self.send(200, logo_png(), 'image/png')
            if url.path == '/admin/state':
                return self.send(200, {
                    'screens': [{k: s[k] for k in ('token', 'type', 'device', 'revoked', 'ready', 'printer')} for s in db.screens.values()],
                    'jobs': [{k: j[k] for k in ('id', 'token', 'status', 'error')} for j in db.jobs],
                    'pairings': [{k: p[k] for k in ('ticket', 'role', 'name', 'code', 'status', 'token')} for p in db.pairings],
                    'box_tests': db.box_tests})
            if url.path.startswith('/screens/'):
                cookie = http.cookies.SimpleCookie(self.headers.get('Cookie') or '')
                token = db.sessions.get(cookie['dv_session'].value) if 'dv_session' in cookie else None
                screen = db.live(token)
                if not screen or url.path != '/screens/' + SCREEN_PAGES.get(screen['type'], ''):
                    return self.page(401, 'Oturum gerekli', 'Bu ekranı açmak için uygulamadan bağlanın.')
                name = SCREEN_NAMES[screen['type']]
                return self.page(200, '%s · %s' % (db.name, name), '%s ekranı: %s' % (name, screen['device']))
        self.send(404, {'ok': False, 'code': 'not_found', 'message': 'Bulunamadı.'})

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        action = urllib.parse.parse_qs(url.query).get('action', [''])[0]
        form = self.body()
        db = self.server.db
        with db.lock:
            if url.path == '/api/client.php':
                return self.client(db, action, form)
            if url.path == '/api/device-pair.php':
                return self.pair(db, form)
            if url.path.startswith('/admin/'):
                return self.admin(db, url.path[len('/admin/'):], form)
        self.send(404, {'ok': False, 'code': 'not_found', 'message': 'Bulunamadı.'})

    def client(self, db, action, form):
        screen = db.live(form.get('token'))
        if action == 'launch':
            if not screen:
                return self.page(403, 'Erişim yok', 'Bu ekran bağlantısı geçerli değil.')
            if screen.get('password') and form.get('password') != screen['password']:
                return self.page(401, 'Parola gerekli', 'Ekran parolası doğrulanamadı.')
            session = secrets.token_hex(16)
            db.sessions[session] = screen['token']
            return self.send(303, b'', 'text/plain', [('Location', self.base + 'screens/' + SCREEN_PAGES.get(screen['type'], 'kasa.php')),
                                                     ('Set-Cookie', 'dv_session=%s; Path=/; HttpOnly' % session)])
        if not screen:
            return self.send(403, {'ok': False, 'code': 'token_invalid', 'message': 'Bu ekran bağlantısı artık geçerli değil.'})
        print_ = screen['print']
        if action == 'verify':
            if 'password' in form and form['password'] != screen.get('password'):
                return self.send(401, {'ok': False, 'code': 'password_invalid', 'message': 'Parola yanlış.'})
            base = self.base
            return self.send(200, {
                'ok': True, 'screen': {'type': screen['type']},
                'device': {'type': screen['type'], 'name': screen['device'], 'personnel': screen.get('personnel')},
                'restaurant': {'name': db.name, 'logo': base + db.logo},
                'server': {'base_url': base, 'host': urllib.parse.urlsplit(base).hostname, 'version': db.version},
                'urls': {'home': base + 'screens/' + SCREEN_PAGES.get(screen['type'], 'kasa.php'), 'launch': base + 'api/client.php?action=launch'},
                'password_required': bool(screen.get('password')),
                'printer': {'method': print_['method'], 'label': print_.get('label')},
                'operations': [{'name': n} for n in screen.get('operations', [])]})
        if action == 'print_jobs':
            ready = form.get('ready') == '1'
            screen['ready'], screen['printer'] = ready, form.get('printer') or None
            jobs = []
            if print_['method'] == 'app' and print_.get('enabled', True) and print_.get('printing_enabled', True) and ready:
                jobs = [{k: j[k] for k in ('id', 'paper_width', 'lines')} for j in db.jobs if j['token'] == screen['token'] and j['status'] == 'queued']
            return self.send(200, {'ok': True, 'method': print_['method'], 'label': print_.get('label'), 'enabled': print_.get('enabled', True),
                                   'printing_enabled': print_.get('printing_enabled', True), 'jobs': jobs})
        if action in ('print_done', 'print_fail'):
            job = next((j for j in db.jobs if str(j['id']) == form.get('job_id') and j['token'] == screen['token']), None)
            if not job:
                return self.send(404, {'ok': False, 'code': 'job_not_found', 'message': 'İş bulunamadı.'})
            job['status'], job['error'] = ('printed', None) if action == 'print_done' else ('failed', form.get('error'))
            return self.send(200, {'ok': True})
        if action == 'print_test':
            if print_['method'] != 'box':
                return self.send(200, {'ok': False, 'code': 'not_box', 'message': 'Bu cihaz Print Box ile yazdırmıyor.'})
            db.box_tests.append({'token': screen['token'], 'printer': print_.get('label'), 'at': datetime.datetime.now().isoformat(timespec='seconds')})
            return self.send(200, {'ok': True, 'printer': print_.get('label')})
        self.send(400, {'ok': False, 'code': 'bad_action', 'message': 'Bilinmeyen işlem.'})

    def pair(self, db, form):
        if form.get('act') == 'scan':
            pairing = next((p for p in db.pairings if p['ticket'] == form.get('k') and p['status'] == 'new'), None)
            if not pairing:
                return self.send(200, {'ok': False, 'error': 'Bağlantı geçersiz veya kullanılmış. Yöneticinizden yeni bağlantı isteyin.'})
            used = {p['code'] for p in db.pairings}
            pairing['code'] = random.choice([c for c in ('%02d' % n for n in range(10, 100)) if c not in used])
            pairing['claim'], pairing['status'] = secrets.token_hex(16), 'pending'
            pairing['profile'] = '%s · %s' % (SCREEN_NAMES.get(pairing['role'], pairing['role']), pairing['name'])
            return self.send(200, {'ok': True, 'role': pairing['role'], 'claim': pairing['claim'], 'code': pairing['code'],
                                   'profile': pairing['profile']})
        if form.get('act') == 'state':
            pairing = next((p for p in db.pairings if p.get('claim') and p['claim'] == form.get('claim')), None)
            if not pairing:
                return self.send(200, {'ok': False, 'error': 'Bağlantı isteği bulunamadı.'})
            if pairing['status'] == 'connected':
                return self.send(200, {'ok': True, 'status': 'connected', 'token': pairing['token']})
            if pairing['status'] == 'rejected':
                return self.send(200, {'ok': True, 'status': 'rejected', 'message': 'Bağlantı isteği reddedildi.'})
            return self.send(200, {'ok': True, 'status': 'pending', 'code': pairing['code'], 'profile': pairing['profile']})
        self.send(400, {'ok': False, 'error': 'Bilinmeyen işlem.'})

    def admin(self, db, what, form):
        if what == 'order':
            job = db.order(self.base, form.get('token'), form.get('table', ''), form.get('items', []))
            return self.send(200, {'ok': True, 'id': job}) if job else self.send(404, {'ok': False, 'message': 'Ekran bulunamadı.'})
        if what == 'pair':
            ticket = secrets.token_hex(24)
            db.pairings.append({'ticket': ticket, 'role': form.get('role', 'cashier'), 'name': form.get('name') or 'Yeni cihaz',
                                'code': None, 'claim': None, 'status': 'new', 'token': None})
            return self.send(200, {'ok': True, 'ticket': ticket, 'link': self.base + 'screens/device-pair.php?k=' + ticket})
        if what in ('approve', 'reject'):
            pairing = next((p for p in db.pairings if p['status'] == 'pending'
                            and (p['code'] == form.get('code') or p['ticket'] == form.get('ticket'))), None)
            if not pairing:
                return self.send(404, {'ok': False, 'message': 'Bekleyen istek bulunamadı.'})
            if what == 'reject':
                pairing['status'] = 'rejected'
                return self.send(200, {'ok': True})
            token = 'dv-' + secrets.token_urlsafe(24)
            db.screens[token] = {'token': token, 'type': pairing['role'], 'device': pairing['name'], 'personnel': None, 'password': None,
                                 'operations': [], 'revoked': False, 'ready': None, 'printer': None,
                                 'print': {'method': 'app' if pairing['role'] == 'cashier' else 'none', 'label': None,
                                           'enabled': True, 'printing_enabled': True, 'paper_width': 80}}
            pairing['status'], pairing['token'] = 'connected', token
            return self.send(200, {'ok': True, 'token': token})
        if what == 'revoke':
            screen = db.live(form.get('token'))
            if screen:
                screen['revoked'] = True
            return self.send(200 if screen else 404, {'ok': bool(screen)})
        self.send(404, {'ok': False, 'message': 'Bulunamadı.'})


def main():
    parser = argparse.ArgumentParser(description='DorreVel server stand-in')
    parser.add_argument('--port', type=int, default=8080)
    parser.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'restaurant.json'))
    args = parser.parse_args()
    with open(args.data, encoding='utf-8') as f:
        db = Restaurant(json.load(f))
    server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.db = db
    print('DorreVel sunucu yer tutucusu: http://127.0.0.1:%d/' % server.server_port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
