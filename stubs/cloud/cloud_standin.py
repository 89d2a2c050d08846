#!/usr/bin/env python3
"""Stand-in for the vendor's cloud (the agent API, the download site and the filtering upstream
DNS) and for the local network's resolvers (the adapters' original DNS server and a local-domain
resolver), for runs on this machine only. Everything listens on loopback 127.0.0.x; nothing is sent
anywhere else.

  python3 stubs/cloud/cloud_standin.py [--state DIR]   (as root: it binds port 53)

HTTP on 127.0.0.10:8080: the agent API under /v1, the download site under /downloads (files from
<state>/files and stubs/cloud/files, each with an OpenPGP-signed F.sha256sum.asc made with the gpg
CLI) and admin endpoints under /_admin. DNS: the filtering upstream on 127.0.0.11 (UDP/TCP 53, TLS
853), the original resolver on 127.0.0.20:53 and the local-domain resolver on 127.0.0.21:53, all
answering from zone.json. State, logs (requests.jsonl, dns.jsonl) and uploads live in the state dir.

POST /_admin/config merges JSON into the settings: local_domains, local_resolvers, updated_at,
request_diagnostic, update, update_url, tamper {file: "signature"|"checksum"}, dns_down, the
dashboard flags, reset, and fail {path or suffix: code or [code, times]} (code 0: the connection is
closed with no response). GET /_admin/config, /_admin/state, /_admin/requests?path=, /_admin/dns?name=;
POST /_admin/clear_logs.
"""
import argparse, base64, datetime, errno, hashlib, json, os, re, signal, socket, socketserver
import ssl, struct, subprocess, threading, urllib.parse, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
LOCK = threading.RLock()
LOG_LOCK = threading.Lock()
GPG_LOCK = threading.Lock()
ARGS = None
STATE = {}
ZONE = {}
GNUPGHOME = None


def now():
    return datetime.datetime.now(datetime.timezone.utc).isoformat(timespec='milliseconds').replace('+00:00', 'Z')


def state_path(*parts):
    return os.path.join(ARGS.state, *parts)


# --- state

def default_state():
    return {
        'config': {
            # dashboard settings returned by register/validate/reactivate/sync/heartbeat
            'local_domains': [], 'local_resolvers': [], 'updated_at': now(),
            'site_id': 1, 'gdpr': False, 'is_legacy_vpn_active': 'false',
            'remote_diagnostics_enabled': True, 'diagnostics_sharing_enabled': True,
            'uninstall_pin': None, 'clear_registry': False,
            'diagnostic_created_at': None, 'diagnostic_report_id': None,
            # auto update: 'update' true makes auto_update_check ask for it, at update_url
            'update': False, 'update_url': None,
            # {path or path suffix: code | [code, times]} forced HTTP errors (times 0 = always)
            'fail': {},
            # {download file name: 'signature' | 'checksum'} tampered .sha256sum.asc
            'tamper': {},
            # the filtering upstream DNS stops answering
            'dns_down': False,
        },
        'agents': {}, 'orgs': {}, 'users': {}, 'reports': {}, 'next_report_id': 1,
    }


def load_state():
    global STATE
    STATE = default_state()
    try:
        with open(state_path('state.json')) as f:
            saved = json.load(f)
        STATE['config'].update(saved.pop('config', {}))
        STATE.update(saved)
    except FileNotFoundError:
        pass
    save_state()


def save_state():
    tmp = state_path('state.json.tmp')
    with open(tmp, 'w') as f:
        json.dump(STATE, f, indent=1)
    os.replace(tmp, state_path('state.json'))


def merge_config(changes):
    cfg = STATE['config']
    if changes.pop('reset', False):
        STATE.clear()
        STATE.update(default_state())
        cfg = STATE['config']
    if changes.pop('request_diagnostic', False):
        rid = STATE['next_report_id']
        STATE['next_report_id'] = rid + 1
        cfg['diagnostic_created_at'] = now()
        cfg['diagnostic_report_id'] = str(rid)
        STATE['reports'][str(rid)] = {'status': 'requested', 'history': [], 'uploads': []}
    for key in ('fail', 'tamper'):
        for k, v in (changes.pop(key, None) or {}).items():
            if v is None:
                cfg[key].pop(k, None)
            else:
                cfg[key][k] = v
    if ('local_domains' in changes or 'local_resolvers' in changes) and 'updated_at' not in changes:
        changes['updated_at'] = now()
    cfg.update(changes)
    save_state()
    return cfg


def org_for(key):
    org = STATE['orgs'].get(key)
    if not org:
        org = STATE['orgs'][key] = {'id': str(1000 + len(STATE['orgs'])), 'seed': uuid.uuid4().hex}
    return org


def common_fields(agent, user_id=None):
    cfg = STATE['config']
    org = org_for(agent['network_key'])
    return {
        'success': True, 'site_id': cfg['site_id'], 'user_id': user_id, 'gdpr': cfg['gdpr'],
        'is_legacy_vpn_active': cfg['is_legacy_vpn_active'], 'errors': [],
        'local_domains': cfg['local_domains'], 'local_resolvers': cfg['local_resolvers'],
        'organization_id': org['id'], 'organization_seed': org['seed'],
    }


def log_line(name, entry):
    with LOG_LOCK, open(state_path(name), 'a') as f:
        f.write(json.dumps(entry) + '\n')


def read_log(name):
    try:
        with open(state_path(name)) as f:
            return [json.loads(line) for line in f if line.strip()]
    except FileNotFoundError:
        return []


# --- download site signing

def gpg(args, data):
    with GPG_LOCK:
        return subprocess.run(['gpg', '--batch', '--yes', '--homedir', GNUPGHOME] + args, input=data,
                              capture_output=True, check=True).stdout


def crc24(data):
    crc = 0xB704CE
    for b in data:
        crc ^= b << 16
        for _ in range(8):
            crc <<= 1
            if crc & 0x1000000:
                crc ^= 0x1864CFB
    return crc & 0xFFFFFF


def armor(data):
    b64 = base64.b64encode(data).decode()
    lines = '\n'.join(b64[i:i + 64] for i in range(0, len(b64), 64))
    crc = base64.b64encode(crc24(data).to_bytes(3, 'big')).decode()
    return f'-----BEGIN PGP MESSAGE-----\n\n{lines}\n={crc}\n-----END PGP MESSAGE-----\n'.encode()


def signed_checksum(path):
    with open(path, 'rb') as f:
        data = f.read()
    name = os.path.basename(path)
    mode = STATE['config']['tamper'].get(name)
    digest = hashlib.sha256(b'tampered' + data if mode == 'checksum' else data).hexdigest()
    text = f'{digest}  {name}\n'.encode()
    if mode != 'signature':
        return gpg(['--armor', '--sign'], text)
    # Sign uncompressed, then change the first hex digit of the signed text: a BAD signature.
    binary = gpg(['--sign', '--compress-algo', 'none'], text)
    i = binary.find(text)
    binary = binary[:i] + (b'1' if text[:1] == b'0' else b'0') + binary[i + 1:]
    return armor(binary)


def find_download(rel):
    for d in (state_path('files'), os.path.abspath(ARGS.files)):
        for cand in (rel, os.path.basename(rel)):
            p = os.path.normpath(os.path.join(d, cand))
            if p.startswith(d + os.sep) and os.path.isfile(p):
                return p
    return None


# --- HTTP: agent API, downloads, admin

class Api(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):   # quiet: every request goes to requests.jsonl
        pass

    def do_GET(self):
        try:
            self.handle_any()
        except (ConnectionError, socket.timeout):
            self.close_connection = True
        except Exception as e:   # a malformed body: answer instead of dropping the connection
            self.send(500, {'success': False, 'errors': [repr(e)]})

    do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = do_GET

    def read_body(self):
        if 'chunked' in (self.headers.get('Transfer-Encoding') or '').lower():
            data = b''
            while True:
                size = int(self.rfile.readline().split(b';')[0].strip() or b'0', 16)
                if size == 0:
                    while self.rfile.readline() not in (b'\r\n', b'\n', b''):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        n = int(self.headers.get('Content-Length') or 0)
        return self.rfile.read(n) if n else b''

    def send(self, code, obj=None, data=None, ctype='application/json; charset=utf-8'):
        if data is None:
            data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(data)

    def handle_any(self):
        raw = self.read_body()
        url = urllib.parse.urlsplit(self.path)
        path, query = url.path, urllib.parse.parse_qs(url.query)
        body = None
        if raw and not path.endswith('/upload'):
            try:
                body = json.loads(raw)
            except ValueError:
                body = raw.decode('utf-8', 'replace') if len(raw) < 4096 else {'bytes': len(raw)}
        if path.startswith('/_admin/'):
            return self.admin(path, body, query)
        log_line('requests.jsonl', {
            'time': now(), 'method': self.command, 'path': path, 'query': url.query,
            'client': self.client_address[0],
            'headers': {k: v for k, v in self.headers.items() if k.lower() in (
                'content-type', 'content-length', 'transfer-encoding', 'user-agent', 'host', 'content-disposition')},
            'body': body if body is not None or not raw else {'bytes': len(raw)}})
        with LOCK:
            fail = STATE['config']['fail']
            key = next((k for k in fail if path == k or path.endswith(k)), None)
            if key:
                code, times = fail[key] if isinstance(fail[key], list) else (fail[key], 1)
                if times == 1:
                    del fail[key]
                elif times > 1:
                    fail[key] = [code, times - 1]
                save_state()
        if key and int(code) == 0:   # no response at all: the connection is closed
            self.close_connection = True
            return
        if key:
            return self.send(int(code), {'success': False, 'errors': [f'Forced HTTP error {code}']})
        if path.startswith('/downloads/'):
            return self.download(urllib.parse.unquote(path[len('/downloads/'):]))
        with LOCK:
            code, obj = self.route(path, body if isinstance(body, dict) else {}, raw)
            save_state()
        self.send(code, obj)

    def download(self, rel):
        if self.command not in ('GET', 'HEAD'):
            return self.send(405, {'success': False, 'errors': ['Method not allowed']})
        suffix = '.sha256sum.asc'
        target = find_download(rel[:-len(suffix)] if rel.endswith(suffix) else rel)
        if not target:
            return self.send(404, data=b'Not found\n', ctype='text/plain')
        if rel.endswith(suffix):
            return self.send(200, data=signed_checksum(target), ctype='text/plain')
        with open(target, 'rb') as f:
            self.send(200, data=f.read(), ctype='application/octet-stream')

    def route(self, path, body, raw):
        m = self.command
        agents = STATE['agents']
        err = lambda code, msg: (code, {'success': False, 'errors': [msg]})
        if path == '/v1/user_agents/register' and m == 'POST':
            key, ua = body.get('secret_key'), body.get('user_agent')
            if not key or key == 'invalid':
                return err(404, 'Invalid site secret key')
            if not isinstance(ua, dict) or not ua.get('client_id'):
                return err(422, 'user_agent.client_id is required')
            cid = str(uuid.uuid4())
            agent = agents[cid] = {'id': cid, 'network_key': key, 'machine_id': ua['client_id'],
                                   'registered_at': now(), 'info': ua, 'current_user': None}
            return 200, dict(common_fields(agent), id=cid)
        um = re.fullmatch(r'/v1/user_agents/([^/]+)/diagnostics/upload', path)
        if um and m in ('POST', 'PUT'):   # the agent's and the tray's diagnostics uploader
            report = STATE['reports'].setdefault(um.group(1), {'status': None, 'history': [], 'uploads': []})
            return 200, self.store_upload(um.group(1), report, raw)
        if path == '/v1/user_agents/validate' and m == 'POST':
            agent = agents.get(str(body.get('id')))
            if not agent:
                return 200, {'success': False, 'valid': False, 'status': 'not_found',
                             'errors': ['Unknown user agent']}
            agent['validated_at'] = now()
            cfg = STATE['config']
            resp = dict(common_fields(agent), valid=True, status='active',
                        diagnostics_sharing_enabled=cfg['diagnostics_sharing_enabled'],
                        remote_diagnostics_enabled=cfg['remote_diagnostics_enabled'],
                        clear_registry=cfg['clear_registry'])
            if cfg['uninstall_pin'] is not None:
                resp['uninstall_pin'] = str(cfg['uninstall_pin'])
            return 200, resp
        if path == '/v1/user_agents/reactivate' and m == 'POST':
            key, cid = body.get('secret_key'), body.get('id')
            if not key or key == 'invalid':
                return 200, {'success': False, 'invalid': True, 'errors': ['Invalid site secret key']}
            if not cid:
                return err(422, 'id is required')
            agent = agents.setdefault(cid, {'id': cid, 'machine_id': None, 'registered_at': now(),
                                            'info': {}, 'current_user': None})
            agent['network_key'] = key
            agent['reactivated_at'] = now()
            return 200, common_fields(agent)
        am = re.fullmatch(r'/v1/user_agents/([^/]+)/(sync|heartbeat|auto_update_check)', path)
        if am:
            agent = agents.get(am.group(1))
            action = am.group(2)
            if (m, action) not in (('POST', 'sync'), ('GET', 'heartbeat'), ('POST', 'auto_update_check')):
                return err(405, 'Method not allowed')
            if not agent:
                return err(404, 'Unknown user agent')
            cur = agent.get('current_user')
            if action == 'sync':
                ua = body.get('user_agent') or {}
                if 'current_user_uuid' in ua:   # login sync; a null uuid clears the user
                    cur = None
                    if ua['current_user_uuid']:
                        user = STATE['users'].setdefault(ua['current_user_uuid'], {'user_id': 100 + len(STATE['users'])})
                        user.update(login=ua.get('current_user_login'), name=ua.get('current_user_name'))
                        cur = dict(user, uuid=ua['current_user_uuid'])
                    agent['current_user'] = cur
                    agent['login_sync_at'] = now()
                    return 200, common_fields(agent, cur and cur['user_id'])
                agent['info'].update(ua)
                agent['boot_sync_at'] = now()
                return 200, common_fields(agent)
            if action == 'heartbeat':
                agent['heartbeat_at'] = now()
                cfg = STATE['config']
                resp = dict(common_fields(agent, cur and cur['user_id']), updated_at=cfg['updated_at'])
                if cfg['diagnostic_created_at']:
                    resp['diagnostic_created_at'] = cfg['diagnostic_created_at']
                    resp['diagnostic_report_id'] = str(cfg['diagnostic_report_id'])
                return 200, resp
            cfg = STATE['config']
            url = cfg['update_url'] or f"http://{self.headers.get('Host', ARGS.http)}/downloads/update.msi"
            return 200, {'update': bool(cfg['update']), 'url': url if cfg['update'] else None}
        rm = re.fullmatch(r'/v1/rc_diagnostic_reports/(\d+)(/upload)?', path)
        if rm:
            rid = rm.group(1)
            report = STATE['reports'].setdefault(rid, {'status': None, 'history': [], 'uploads': []})
            if rm.group(2):
                if m not in ('POST', 'PUT'):
                    return err(405, 'Method not allowed')
                return 200, self.store_upload(rid, report, raw)
            if m != 'PATCH':
                return err(405, 'Method not allowed')
            rep = body.get('rc_diagnostic_report')
            if not isinstance(rep, dict) or not rep.get('status'):
                return err(422, 'rc_diagnostic_report.status is required')
            report.update(status=rep['status'], error_message=rep.get('error_message'),
                          user_agent_id=rep.get('user_agent_id'))
            report['history'].append({'time': now(), 'status': rep['status'], 'error_message': rep.get('error_message')})
            cfg = STATE['config']
            if str(cfg['diagnostic_report_id']) == rid:   # the request has been picked up
                cfg['diagnostic_created_at'] = cfg['diagnostic_report_id'] = None
            return 200, {'success': True, 'id': int(rid), 'status': rep['status']}
        return err(404, 'Not found')

    def store_upload(self, rid, report, raw):
        ctype = self.headers.get('Content-Type', '')
        name, data = None, raw
        bm = re.search(r'boundary="?([^";]+)"?', ctype)
        if ctype.startswith('multipart/') and bm:
            parts = raw.split(b'--' + bm.group(1).encode())[1:-1]
            for part in parts:
                head, _, content = part.partition(b'\r\n\r\n')
                fm = re.search(rb'filename="([^"]*)"', head)
                if fm or part is parts[-1]:
                    name, data = fm and fm.group(1).decode(), content[:-2] if content.endswith(b'\r\n') else content
                    break
        else:
            fm = re.search(r'filename="?([^";]+)"?', self.headers.get('Content-Disposition', ''))
            name = self.headers.get('X-File-Name') or (fm and fm.group(1))
        name = os.path.basename(name or '') or f'report-{rid}.zip'
        folder = state_path('uploads', rid)
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, name), 'wb') as f:
            f.write(data)
        info = {'time': now(), 'file': os.path.join(folder, name), 'size': len(data),
                'sha256': hashlib.sha256(data).hexdigest()}
        report['uploads'].append(info)
        return dict(info, success=True, id=rid)

    def admin(self, path, body, query):
        if path == '/_admin/config':
            with LOCK:
                if self.command == 'POST':
                    if not isinstance(body, dict):
                        return self.send(400, {'success': False, 'errors': ['JSON object expected']})
                    merge_config(body)
                return self.send(200, STATE['config'])
        if path == '/_admin/state':
            with LOCK:
                return self.send(200, STATE)
        if path in ('/_admin/requests', '/_admin/dns'):
            entries = read_log('requests.jsonl' if path == '/_admin/requests' else 'dns.jsonl')
            for field in ('path', 'name'):
                if field in query:
                    entries = [e for e in entries if query[field][0].lower() in str(e.get(field)).lower()]
            return self.send(200, entries)
        if path == '/_admin/clear_logs' and self.command == 'POST':
            for name in ('requests.jsonl', 'dns.jsonl'):
                open(state_path(name), 'w').close()
            return self.send(200, {'success': True})
        self.send(404, {'success': False, 'errors': ['Not found']})


# --- DNS wire format

TYPES = {1: 'A', 2: 'NS', 5: 'CNAME', 6: 'SOA', 12: 'PTR', 15: 'MX', 16: 'TXT', 28: 'AAAA', 33: 'SRV',
         41: 'OPT', 64: 'SVCB', 65: 'HTTPS', 255: 'ANY'}
RCODES = {0: 'NOERROR', 1: 'FORMERR', 2: 'SERVFAIL', 3: 'NXDOMAIN', 5: 'REFUSED'}


def read_name(msg, off):
    labels, end, jumps = [], None, 0
    while True:
        n = msg[off]
        if n & 0xC0 == 0xC0:
            end = off + 2 if end is None else end
            off = ((n & 0x3F) << 8) | msg[off + 1]
            jumps += 1
            if jumps > 32:
                raise ValueError('compression loop')
            continue
        off += 1
        if n == 0:
            return '.'.join(labels), end if end is not None else off
        labels.append(msg[off:off + n].decode('ascii', 'replace'))
        off += n


def encode_name(name):
    out = b''
    for label in name.strip('.').split('.'):
        if label:
            out += bytes([len(label.encode())]) + label.encode()
    return out + b'\0'


def parse_message(msg):
    qid, flags, qd, an, ns, ar = struct.unpack('>6H', msg[:12])
    off, questions, opt = 12, [], None
    for _ in range(qd):
        name, off = read_name(msg, off)
        qtype, qclass = struct.unpack('>HH', msg[off:off + 4])
        questions.append((name, qtype, qclass))
        off += 4
    for _ in range(an + ns + ar):
        _, off = read_name(msg, off)
        rtype, rclass, ttl, rdlen = struct.unpack('>HHIH', msg[off:off + 10])
        off += 10
        rdata = msg[off:off + rdlen]
        off += rdlen
        if rtype == 41:
            options, p = [], 0
            while p + 4 <= len(rdata):
                code, length = struct.unpack('>HH', rdata[p:p + 4])
                options.append((code, rdata[p + 4:p + 4 + length]))
                p += 4 + length
            opt = {'size': rclass, 'options': options}
    return {'id': qid, 'flags': flags, 'questions': questions, 'opt': opt}


def build_message(q, rcode, answers, echo_options, limit):
    flags = 0x8000 | (q['flags'] & 0x7900) | 0x0080 | rcode   # QR, opcode and RD copied, RA
    question = b''.join(encode_name(n) + struct.pack('>HH', t, c) for n, t, c in q['questions'])
    records = [encode_name(n) + struct.pack('>HHIH', t, 1, ttl, len(rd)) + rd for n, t, ttl, rd in answers]
    opt = b''
    if q['opt'] is not None:
        data = b''.join(struct.pack('>HH', code, len(v)) + v for code, v in echo_options)
        opt = b'\0' + struct.pack('>HHIH', 41, 4096, 0, len(data)) + data
    head = lambda tc, an: struct.pack('>6H', q['id'], flags | tc, len(q['questions']), an, 0, 1 if opt else 0)
    msg = head(0, len(records)) + question + b''.join(records) + opt
    if limit and len(msg) > limit:   # UDP reply too big: truncated, the client retries over TCP
        msg = head(0x0200, 0) + question + (opt and b'\0' + struct.pack('>HHIH', 41, 4096, 0, 0))
    return msg


def option_text(code, value):
    try:
        text = value.decode('utf-8')
        if text.isprintable():
            return text
    except UnicodeDecodeError:
        pass
    if code == 65012 and len(value) == 16:
        return str(uuid.UUID(bytes_le=value))
    return value.hex()


def txt_rdata(text):
    data = text.encode()
    return b''.join(bytes([len(data[i:i + 255])]) + data[i:i + 255] for i in range(0, max(len(data), 1), 255))


def zone_lookup(zone, name, qtype):
    addresses = zone.get(name)
    if addresses is None:
        return 3, []
    addresses = [addresses] if isinstance(addresses, str) else addresses
    answers = []
    for a in addresses:
        if qtype in (1, 255) and ':' not in a:
            answers.append((name, 1, 60, socket.inet_aton(a)))
        elif qtype in (28, 255) and ':' in a:
            answers.append((name, 28, 60, socket.inet_pton(socket.AF_INET6, a)))
    return 0, answers


def resolve(role, name, qtype, options):
    """Returns (rcode, answers, echoed EDNS0 options) for one question."""
    if role == 'upstream':
        if qtype == 16:
            client_id = next((option_text(c, v) for c, v in options if c == 65012), '')
            texts = [f'{c}={option_text(c, v)}' for c, v in options] + [f'client_id={client_id}']
            return 0, [(name, 16, 0, txt_rdata(t)) for t in texts], options
        return zone_lookup(ZONE.get('upstream', {}), name, qtype) + (options,)
    if role == 'original':
        return zone_lookup(dict(ZONE.get('upstream', {}), **ZONE.get('original', {})), name, qtype) + ([],)
    suffix = ZONE.get('local_suffix', 'corp.standin.test')
    if name == suffix or name.endswith('.' + suffix):
        return zone_lookup(ZONE.get('local', {}), name, qtype) + ([],)
    return 5, [], []


def dns_reply(server, wire, proto, client):
    """The reply to one DNS message, or None when nothing is to be sent."""
    try:
        q = parse_message(wire)
    except (ValueError, IndexError, struct.error):
        log_line('dns.jsonl', {'time': now(), 'server': server.address, 'proto': proto, 'error': 'unparsable'})
        return None
    name, qtype = (q['questions'][0][0].lower().rstrip('.'), q['questions'][0][1]) if q['questions'] else ('', 0)
    options = q['opt']['options'] if q['opt'] else []
    entry = {'time': now(), 'server': server.address, 'role': server.role, 'proto': proto, 'client': client,
             'id': q['id'], 'name': name, 'type': TYPES.get(qtype, f'TYPE{qtype}'), 'edns': q['opt'] is not None,
             'options': {str(c): option_text(c, v) for c, v in options}}
    if server.role == 'upstream' and STATE['config']['dns_down']:
        log_line('dns.jsonl', dict(entry, answered=False))
        return None
    rcode, answers, echo = resolve(server.role, name, qtype, options) if q['questions'] else (1, [], [])
    limit = (max(q['opt']['size'], 512) if q['opt'] else 512) if proto == 'udp' else 0
    reply = build_message(q, rcode, answers, echo, limit)
    log_line('dns.jsonl', dict(entry, answered=True, rcode=RCODES.get(rcode, rcode), answers=len(answers),
                               truncated=bool(reply[2] & 0x02)))
    return reply


class UdpDns(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        reply = dns_reply(self.server, data, 'udp', f'{self.client_address[0]}:{self.client_address[1]}')
        if reply:
            sock.sendto(reply, self.client_address)


def recv_exact(sock, n):
    buf = b''
    while len(buf) < n:
        chunk = sock.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


class TcpDns(socketserver.BaseRequestHandler):
    def handle(self):
        sock = self.request
        sock.settimeout(30)
        proto = 'tcp'
        try:
            if getattr(self.server, 'tls', None):
                sock = self.server.tls.wrap_socket(sock, server_side=True)
                proto = 'tls'
            while True:   # several queries may share one connection
                head = recv_exact(sock, 2)
                wire = head and recv_exact(sock, struct.unpack('>H', head)[0])
                if not wire:
                    return
                reply = dns_reply(self.server, wire, proto, f'{self.client_address[0]}:{self.client_address[1]}')
                if reply is None:
                    return
                sock.sendall(struct.pack('>H', len(reply)) + reply)
        except (OSError, ssl.SSLError):
            pass
        finally:
            sock.close()


class UdpServer(socketserver.ThreadingUDPServer):
    daemon_threads = True
    request_queue_size = 64
    allow_reuse_address = True


class TcpServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    request_queue_size = 64
    allow_reuse_address = True


class HttpServer(ThreadingHTTPServer):
    daemon_threads = True
    request_queue_size = 64
    allow_reuse_address = True


def bind(label, cls, address, handler, **attributes):
    """Creates a server, adding the loopback address to lo first when it is missing."""
    try:
        server = cls(address, handler)
    except OSError as e:
        if e.errno != errno.EADDRNOTAVAIL:
            raise
        subprocess.run(['ip', 'addr', 'add', address[0] + '/32', 'dev', 'lo'], check=False)
        server = cls(address, handler)
    server.address = address[0]
    for k, v in attributes.items():
        setattr(server, k, v)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return f'{label} {address[0]}:{address[1]}'


# --- main

def main():
    global ARGS, ZONE, GNUPGHOME
    p = argparse.ArgumentParser(description='Loopback stand-in for the cloud (API, downloads, filtering DNS) and local resolvers.')
    p.add_argument('--state', default='/tmp/cloud-standin', help='state dir (state.json, logs, uploads, gnupg)')
    p.add_argument('--http', default='127.0.0.10:8080', help='address:port of the API and download site')
    p.add_argument('--upstream', default='127.0.0.11', help='address of the filtering upstream DNS')
    p.add_argument('--original', default='127.0.0.20', help="address of the adapters' original DNS server")
    p.add_argument('--local', default='127.0.0.21', help='address of the local-domain resolver')
    p.add_argument('--dns-port', type=int, default=53)
    p.add_argument('--tls-port', type=int, default=853)
    p.add_argument('--files', default=os.path.join(HERE, 'files'), help='download site files')
    p.add_argument('--zone', default=os.path.join(HERE, 'zone.json'))
    p.add_argument('--only-http', action='store_true')
    p.add_argument('--only-dns', action='store_true')
    ARGS = p.parse_args()
    os.makedirs(state_path('files'), exist_ok=True)
    with open(ARGS.zone) as f:
        ZONE = json.load(f)
    load_state()

    listening = []
    if not ARGS.only_dns:
        GNUPGHOME = state_path('gnupg')
        os.makedirs(GNUPGHOME, mode=0o700, exist_ok=True)
        gpg(['--import', os.path.join(HERE, 'signing-key.asc')], b'')
        host, port = ARGS.http.rsplit(':', 1)
        listening.append(bind('http', HttpServer, (host, int(port)), Api))
    if not ARGS.only_http:
        tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
        tls.load_cert_chain(os.path.join(HERE, 'dns-tls.crt'), os.path.join(HERE, 'dns-tls.key'))
        for role, addr in (('upstream', ARGS.upstream), ('original', ARGS.original), ('local', ARGS.local)):
            listening.append(bind('udp', UdpServer, (addr, ARGS.dns_port), UdpDns, role=role))
            listening.append(bind('tcp', TcpServer, (addr, ARGS.dns_port), TcpDns, role=role))
        listening.append(bind('tls', TcpServer, (ARGS.upstream, ARGS.tls_port), TcpDns, role='upstream', tls=tls))
    print(f"cloud stand-in listening: {', '.join(listening)}; state {ARGS.state}", flush=True)

    stop = threading.Event()
    for s in (signal.SIGTERM, signal.SIGINT):
        signal.signal(s, lambda *_: stop.set())
    while not stop.wait(1):
        pass
    if GNUPGHOME:
        subprocess.run(['gpgconf', '--homedir', GNUPGHOME, '--kill', 'gpg-agent'], check=False, capture_output=True)


if __name__ == '__main__':
    main()
