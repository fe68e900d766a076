#!/usr/bin/env python3
"""Stand-in for the client's two servers, which can't be had here (standard library only).

- The video server (HTTP on 127.0.0.1:<port>): /api/login, /api/tasks/sync, /api/tasks/more,
  /api/tasks/ack, /api/change-password, /api/profile, and /media/<name>.mp4 for direct links.
  The billing page (/?upgrade=1) is not rebuilt: it only says that nothing is paid.
- WeChat Channels share links (HTTPS on 127.0.0.1:443 as weixin.qq.com, with --cert/--key):
  /sph/<id> answers the JSON that ClientDownloader reads, /media/<id>.mp4 the video.

State comes from a seed JSON file and lives in memory.
Usage: server.py SEED [--port 8080] [--page-size 20] [--cert C --key K [--https-port 443]]
"""
import argparse, hashlib, http.cookies, json, secrets, ssl, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument('seed')
ap.add_argument('--port', type=int, default=8080)
ap.add_argument('--page-size', type=int, default=20)
ap.add_argument('--cert')
ap.add_argument('--key')
ap.add_argument('--https-port', type=int, default=443)
args = ap.parse_args()

with open(args.seed, encoding='utf-8') as f:
    seed = json.load(f)
users = seed['users']            # name -> {password, email, max_tasks, premium_until, created_at, tasks: [...]}
videos = seed.get('videos', {})  # WeChat id -> {author, description, create_time, size}
media = seed.get('media', {})    # direct-link name -> size
acked = {name: set() for name in users}
sessions = {}
lock = threading.Lock()


def premium(u):
    return u.get('premium_until', '') > time.strftime('%Y-%m-%d %H:%M:%S')


def pending(name):
    return [t for t in users[name].get('tasks', []) if t['id'] not in acked[name]]


def row(t):
    return {k: t.get(k, '') for k in ('id', 'url', 'title', 'description', 'video_create_time', 'added_at')} | {'status': 'pending'}


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, ctype='application/json; charset=utf-8', headers=()):
        data = json.dumps(body, ensure_ascii=False).encode() if isinstance(body, dict) else body
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get('Content-Length') or 0)
        return json.loads(self.rfile.read(n) or b'{}')

    def user(self):
        c = http.cookies.SimpleCookie(self.headers.get('Cookie', ''))
        return sessions.get(c['sid'].value) if 'sid' in c else None

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(url.query)
        if url.path.startswith('/media/') and url.path.endswith('.mp4'):
            name = url.path[7:-4]
            if name not in media and name not in videos:
                return self.send(404, {'ok': False, 'error': 'not found'})
            size = (videos.get(name) or {}).get('size') or media.get(name) or 65536
            block = hashlib.sha256(name.encode()).digest()
            return self.send(200, (block * (size // 32 + 1))[:size], 'video/mp4')
        if url.path.startswith('/sph/'):
            v = videos.get(url.path[5:])
            if not self.headers.get('Cookie', '').strip():
                return self.send(403, {'ok': False, 'error': 'cookie 无效'})
            if v is None:
                return self.send(404, {'ok': False, 'error': '视频不存在'})
            return self.send(200, {'ok': True, 'author': v['author'], 'description': v['description'],
                                   'create_time': v['create_time'],
                                   'video_url': f'https://weixin.qq.com/media/{url.path[5:]}.mp4'})
        if url.path == '/' and 'upgrade' in q:
            return self.send(200, '<html><body><h3>会员升级</h3><p>未支付：支付服务不在此替身中。</p></body></html>'.encode(),
                             'text/html; charset=utf-8')
        name = self.user()
        if name is None:
            return self.send(200, {'ok': False, 'error': '未登录'})
        with lock:
            if url.path == '/api/tasks/sync':
                groups = {}
                for t in pending(name):
                    groups.setdefault(t['group'], []).append(row(t))
                return self.send(200, {'ok': True, 'groups': [
                    {'group_title': g, 'rows': rows[:args.page_size], 'has_more': len(rows) > args.page_size}
                    for g, rows in groups.items()]})
            if url.path == '/api/tasks/more':
                title = q.get('title', [''])[0]
                rows = [row(t) for t in pending(name) if t['group'] == title]
                return self.send(200, {'ok': True, 'rows': rows[args.page_size:]})
            if url.path == '/api/profile':
                u = users[name]
                return self.send(200, {'ok': True, 'profile': {
                    'email': u.get('email', ''), 'max_tasks': u.get('max_tasks', -1),
                    'task_count': len(u.get('tasks', [])), 'premium_active': premium(u),
                    'premium_until': u.get('premium_until', ''), 'created_at': u.get('created_at', '')}})
        self.send(404, {'ok': False, 'error': 'not found'})

    def do_POST(self):
        body = self.body()
        if self.path == '/api/login':
            name = body.get('username', '')
            u = users.get(name)
            if u is None or u['password'] != body.get('password'):
                return self.send(200, {'ok': False, 'error': '用户名或密码错误'})
            sid = secrets.token_hex(16)
            sessions[sid] = name
            return self.send(200, {'ok': True, 'username': name, 'is_admin': u.get('is_admin', False),
                                   'is_premium': premium(u), 'has_pending': bool(pending(name))},
                             headers=[('Set-Cookie', f'sid={sid}; Path=/; HttpOnly')])
        name = self.user()
        if name is None:
            return self.send(200, {'ok': False, 'error': '未登录'})
        with lock:
            if self.path == '/api/tasks/ack':
                acked[name].update(i for i in body.get('ids', []) if any(t['id'] == i for t in users[name].get('tasks', [])))
                return self.send(200, {'ok': True})
            if self.path == '/api/change-password':
                u = users[name]
                if body.get('old_password') != u['password']:
                    return self.send(200, {'ok': False, 'error': '原密码错误'})
                if not body.get('new_password'):
                    return self.send(200, {'ok': False, 'error': '新密码不能为空'})
                if body.get('new_password') != body.get('new_password2'):
                    return self.send(200, {'ok': False, 'error': '两次新密码不一致'})
                u['password'] = body['new_password']
                return self.send(200, {'ok': True})
        self.send(404, {'ok': False, 'error': 'not found'})


servers = [ThreadingHTTPServer(('127.0.0.1', args.port), Handler)]
if args.cert:
    https = ThreadingHTTPServer(('127.0.0.1', args.https_port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(args.cert, args.key)
    https.socket = ctx.wrap_socket(https.socket, server_side=True)
    servers.append(https)
for s in servers[1:]:
    threading.Thread(target=s.serve_forever, daemon=True).start()
print(f'stand-in serving http://127.0.0.1:{args.port}' + (f' and https on {args.https_port}' if args.cert else ''), flush=True)
servers[0].serve_forever()
