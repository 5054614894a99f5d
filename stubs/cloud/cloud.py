#!/usr/bin/python3
"""Stand-in for the maker's cloud (the servers that register pipettes and command them over MQTT).

`cloud.py serve [--http-port 8090] [--mqtt-port 8883] [--dir cloud-data]` makes its own CA in --dir (trusted for Mono with `cert-sync --user`), starts mosquitto as the
MQTT broker (TLS on localhost, client certificates signed by that CA required) and serves over HTTP on localhost:
  POST /device-connect   register a device: mints a certificate + key signed by the CA and a device id
                         (a serial number already registered is refused)
  GET  /broker-endpoint  the broker's host and port
  GET  /files/<name>     program files and firmware packages placed in <dir>/files (403 for others, as a
                         presigned URL to a missing object)
  PUT  /upload/<asset>   receiver of the secure upload URLs (stored in <dir>/uploads)
Over MQTT it answers linking code requests, secure upload URL requests and device shadow get/update, and records
everything a device publishes. The tester drives it with the other sub-commands (they call the running server;
give them the same --http-port):
  cloud.py link <deviceId> <code> [--principal P]  link a new user (or user P again) with the code shown on the pipette
  cloud.py command <deviceId> <KEY> [name=value]  send a remote command (a value files/<name> becomes its URL;
                                                  --execution-id sends one again)
  cloud.py published [<deviceId>]                 list what devices published
Topics follow Brimerel.E1.CloudWrapper.MqttTopicTemplates.
"""
import argparse, base64, ctypes, json, os, pwd, random, signal, subprocess, sys, threading, time, uuid
import urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
import paho.mqtt.client as mqtt

DEVICE_TOPICS = ['tfc/+/+/linkcode/get', 'tfc/+/+/linkuser/+/ack', 'tfc/+/+/status', 'tfc/+/+/metadata',
                 'tfc/+/+/command/+/ack', 'tfc/+/+/file/secureuploadurl/+/get', 'tfc/+/+/file/uploadcompleted/+/+',
                 '$aws/things/+/shadow/update', '$aws/things/+/shadow/get']


def openssl(*args, cwd=None):
    return subprocess.run(['openssl', *args], cwd=cwd, check=True, capture_output=True).stdout


def mono_can_use(key):
    """Whether no private value of the RSA key is a byte shorter than the modulus (d) or half of it (the others).
    Mono's TLS (btls) gets no key from such a PFX and fails the handshake; a few keys in a hundred are like that."""
    der = openssl('rsa', '-in', key, '-outform', 'DER', '-traditional')

    def item(i):  # where the content of the DER item at i starts and ends
        n, i = der[i + 1], i + 2
        if n & 0x80:
            n, i = int.from_bytes(der[i:i + (n & 0x7f)], 'big'), i + (n & 0x7f)
        return i, i + n

    i, values = item(0)[0], []
    while i < len(der):
        start, i = item(i)
        values.append((int.from_bytes(der[start:i], 'big').bit_length() + 7) // 8)
    n, _, d, *crt = values[1:]
    return d == n and all(v == n // 2 for v in crt)


def mint(d, name, ext=None):
    """A key and a certificate for CN=name signed by the CA; returns (cert PEM, key PEM)."""
    base = os.path.join('certs', name)
    while True:
        openssl('req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=' + name, '-keyout', base + '.key',
                '-out', base + '.csr', cwd=d)
        if mono_can_use(os.path.join(d, base + '.key')):
            break
    extra = ['-extfile', ext] if ext else []
    openssl('x509', '-req', '-in', base + '.csr', '-CA', 'ca.crt', '-CAkey', 'ca.key', '-CAcreateserial',
            '-days', '825', '-out', base + '.crt', *extra, cwd=d)
    return open(os.path.join(d, base + '.crt')).read(), open(os.path.join(d, base + '.key')).read()


class Cloud:
    def __init__(self, d, http_port, mqtt_port):
        self.dir, self.http_port, self.mqtt_port = d, http_port, mqtt_port
        self.devices = {}    # deviceId -> {type, model, serialNumber, region, linkCode, assets}
        self.shadows = {}    # deviceId -> {desired, reported}
        self.published = []  # (time, deviceId, topic, payload)
        self.lock = threading.Lock()

    def url(self, path):
        return 'http://localhost:%d/%s' % (self.http_port, path)

    # --- broker ---
    def start_broker(self):
        d = self.dir
        for sub in ('certs', 'files', 'uploads'):
            os.makedirs(os.path.join(d, sub), exist_ok=True)
        if not os.path.exists(os.path.join(d, 'ca.crt')):
            openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '825', '-subj', '/CN=Stand-in cloud CA ' + uuid.uuid4().hex[:8],
                    '-keyout', 'ca.key', '-out', 'ca.crt', cwd=d)
            with open(os.path.join(d, 'server.ext'), 'w') as f:
                f.write('subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n')
            mint(d, 'server', 'server.ext')
            mint(d, 'cloud')
        subprocess.run(['cert-sync', '--user', os.path.join(d, 'ca.crt')], check=True, capture_output=True)
        with open(os.path.join(d, 'mosquitto.conf'), 'w') as f:
            f.write('listener %d localhost\ncafile ca.crt\ncertfile certs/server.crt\nkeyfile certs/server.key\n'
                    'require_certificate true\nuse_identity_as_username true\npersistence false\nuser %s\n'
                    % (self.mqtt_port, pwd.getpwuid(os.getuid()).pw_name))
        die_with_parent = lambda: ctypes.CDLL('libc.so.6').prctl(1, signal.SIGTERM)  # PR_SET_PDEATHSIG
        self.broker = subprocess.Popen(['mosquitto', '-c', 'mosquitto.conf'], cwd=d, preexec_fn=die_with_parent,
                                       stdout=subprocess.DEVNULL, stderr=open(os.path.join(d, 'mosquitto.log'), 'w'))
        self.mqtt = mqtt.Client('cloud-' + uuid.uuid4().hex[:8])
        self.mqtt.tls_set(ca_certs=os.path.join(d, 'ca.crt'), certfile=os.path.join(d, 'certs/cloud.crt'),
                          keyfile=os.path.join(d, 'certs/cloud.key'))
        self.mqtt.on_message = self.on_message
        self.mqtt.on_connect = lambda c, u, f, rc: c.subscribe([(t, 0) for t in DEVICE_TOPICS])
        subscribed = threading.Event()
        self.mqtt.on_subscribe = lambda *_: subscribed.set()
        for _ in range(50):
            try:
                self.mqtt.connect('localhost', self.mqtt_port)
                break
            except OSError:
                time.sleep(0.1)
        else:
            sys.exit('the broker did not start, see %s/mosquitto.log' % d)
        self.mqtt.loop_start()
        subscribed.wait(10)

    def publish(self, topic, obj):
        log('-> %s %s' % (topic, json.dumps(obj)[:200]))
        self.mqtt.publish(topic, json.dumps(obj))

    # --- MQTT: what devices publish ---
    def on_message(self, client, userdata, msg):
        t = msg.topic.split('/')
        payload = msg.payload.decode('utf-8', 'replace')
        dev = t[2]
        log('<- %s %s' % (msg.topic, payload[:200]))
        with self.lock:
            self.published.append((time.strftime('%H:%M:%S'), dev, msg.topic, payload))
            try:
                body = json.loads(payload) if payload else {}
            except ValueError:
                body = {}
            if t[0] == '$aws':
                shadow = self.shadows.setdefault(dev, {'desired': {}, 'reported': {}})
                if t[-1] == 'get':
                    self.publish(msg.topic + '/accepted', {'state': shadow})
                else:
                    for part in ('desired', 'reported'):
                        shadow[part].update((body.get('state') or {}).get(part) or {})
                return
            device = self.devices.setdefault(dev, {})
            device['type'] = t[1]
            base = '/'.join(t[:3])
            if t[3] == 'linkcode':
                if not device.get('linkCode'):  # a code stays pending until a user links with it
                    device['linkCode'] = '%06d' % random.randrange(1000000)
                self.publish(base + '/linkcode', {'linkCode': device['linkCode']})
            elif t[3:5] == ['file', 'secureuploadurl']:
                asset = uuid.uuid4().hex
                device.setdefault('assets', {})[asset] = body.get('fileName', asset)
                self.publish(base + '/file/secureuploadurl/' + t[5],
                             {'secureUploadUrl': self.url('upload/' + asset), 'assetId': asset})

    # --- tester actions ---
    def link(self, dev, code, principal=None):
        device = self.devices.get(dev)
        if not device or device.get('linkCode') != code:
            return 400, {'error': 'no linking code %s pending for %s' % (code, dev)}
        principal = principal or str(uuid.uuid4())
        cert, key = mint(self.dir, 'user-' + principal)
        device['linkCode'] = None
        self.publish('tfc/%s/%s/linkuser/%s' % (device['type'], dev, code),
                     {'principalId': principal, 'certificateMetadata': {'privateKey': key, 'certificate': cert}})
        return 200, {'principalId': principal}

    def command(self, dev, key, params, execution_id=None):
        params = {k: self.url(v) if v.startswith('files/') else v for k, v in params.items()}
        cmd = {'key': key, 'executionId': execution_id or uuid.uuid4().hex, 'parameters': params}
        with self.lock:
            self.shadows.setdefault(dev, {'desired': {}, 'reported': {}})['desired']['command'] = cmd
        self.publish('$aws/things/%s/shadow/update/delta' % dev, {'state': {'command': cmd}})
        return 200, cmd

    def register(self, body, token, region):
        try:
            expected = base64.b64encode(('%s:%s' % (body['type'], body['model'])).encode()).decode()
            valid = token.split('.')[0] == expected and body['serialNumber']
        except (KeyError, AttributeError):
            valid = False
        if not valid:
            return 401, {'message': None, 'error': 'authorization token does not match the device'}
        if any(d.get('serialNumber') == body['serialNumber'] for d in self.devices.values()):
            return 409, {'message': None, 'error': 'device %s is already registered' % body['serialNumber']}
        dev = '%s-%s' % (body['type'], uuid.uuid4().hex[:12])
        cert, key = mint(self.dir, dev)
        self.devices[dev] = {'type': body['type'], 'model': body['model'], 'serialNumber': body['serialNumber'],
                             'region': region}
        return 200, {'message': 'registered', 'deviceId': dev, 'certificatePem': cert, 'privateKey': key}


class Handler(BaseHTTPRequestHandler):
    cloud = None

    def reply(self, code, obj=None, data=None):
        data = data if data is not None else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def do_GET(self):
        c = self.cloud
        if self.path == '/broker-endpoint':
            return self.reply(200, {'host': 'localhost', 'port': c.mqtt_port})
        if self.path.startswith('/files/'):
            path = os.path.join(c.dir, 'files', os.path.basename(self.path))
            return self.reply(200, data=open(path, 'rb').read()) if os.path.isfile(path) else self.reply(403, {})
        if self.path.startswith('/admin/published'):
            dev = self.path.partition('=')[2]
            return self.reply(200, [p for p in c.published if not dev or p[1] == dev])
        self.reply(404, {})

    def do_PUT(self):
        c = self.cloud
        asset = os.path.basename(self.path)
        names = [d['assets'][asset] for d in c.devices.values() if asset in d.get('assets', {})]
        if not self.path.startswith('/upload/') or not names:
            return self.reply(403, {'error': 'unknown upload URL'})
        data = self.body()
        with open(os.path.join(c.dir, 'uploads', asset + '_' + os.path.basename(names[0])), 'wb') as f:
            f.write(data)
        log('upload %s: %s, %d bytes' % (asset, names[0], len(data)))
        self.reply(200, {})

    def do_POST(self):
        c = self.cloud
        try:
            body = json.loads(self.body() or b'{}')
        except ValueError:
            return self.reply(400, {'message': None, 'error': 'body is not JSON'})
        if self.path == '/device-connect':
            return self.reply(*c.register(body, self.headers.get('Authorization', ''), self.headers.get('X-Region')))
        if self.path == '/admin/link':
            return self.reply(*c.link(body['deviceId'], body['code'], body.get('principalId')))
        if self.path == '/admin/command':
            return self.reply(*c.command(body['deviceId'], body['key'], body['parameters'], body.get('executionId')))
        self.reply(404, {})

    def log_message(self, fmt, *args):
        log('http ' + fmt % args)


def log(text):
    print(text, file=sys.stderr, flush=True)


def admin(url, path, body=None):
    req = urllib.request.Request(url + path, data=json.dumps(body).encode() if body is not None else None)
    try:
        with urllib.request.urlopen(req) as r:
            return json.load(r)
    except urllib.error.HTTPError as e:
        sys.exit(json.load(e).get('error'))


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    common = argparse.ArgumentParser(add_help=False)
    common.add_argument('--http-port', type=int, default=8090)
    sub = ap.add_subparsers(dest='cmd', required=True)
    s = sub.add_parser('serve', parents=[common])
    s.add_argument('--mqtt-port', type=int, default=8883)
    s.add_argument('--dir', default='cloud-data')
    s = sub.add_parser('link', parents=[common])
    s.add_argument('device')
    s.add_argument('code')
    s.add_argument('--principal')
    s = sub.add_parser('command', parents=[common])
    s.add_argument('device')
    s.add_argument('key')
    s.add_argument('--execution-id')
    s.add_argument('params', nargs='*', help='name=value')
    s = sub.add_parser('published', parents=[common])
    s.add_argument('device', nargs='?', default='')
    a = ap.parse_args()
    url = 'http://localhost:%d' % a.http_port
    if a.cmd == 'link':
        print(admin(url, '/admin/link', {'deviceId': a.device, 'code': a.code, 'principalId': a.principal}))
    elif a.cmd == 'command':
        params = dict(p.split('=', 1) for p in a.params)
        print(json.dumps(admin(url, '/admin/command', {'deviceId': a.device, 'key': a.key, 'parameters': params,
                                                       'executionId': a.execution_id})))
    elif a.cmd == 'published':
        for p in admin(url, '/admin/published?device=' + a.device):
            print(' '.join(p))
    else:
        cloud = Cloud(os.path.abspath(a.dir), a.http_port, a.mqtt_port)
        os.makedirs(cloud.dir, exist_ok=True)
        Handler.cloud = cloud
        server = ThreadingHTTPServer(('localhost', a.http_port), Handler)
        cloud.start_broker()
        signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
        print('cloud ready: %s, broker localhost:%d, folder %s' % (url, a.mqtt_port, cloud.dir), flush=True)
        try:
            server.serve_forever()
        finally:
            cloud.broker.terminate()
            cloud.broker.wait()


if __name__ == '__main__':
    main()
