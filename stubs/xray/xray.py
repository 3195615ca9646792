#!/usr/bin/env python3
# Stand-in for the Xray core that the client ships as components/xray/xray.exe (the genuine
# core of the pinned version cannot be had here); the build copies this script there unchanged.
# It does the core's work on this machine only:
#   x25519 --std-encoding [-i KEY]            an X25519 key pair (RFC 7748) in three lines
#   run -test -format json -c stdin:|FILE     checks a JSON configuration: exit 0 when valid
#   run -format json -c stdin:|FILE           serves its http/socks inbounds and routes by its
#       rules (inboundTag, domain, ip, port, network; first match) through its dns settings to
#       freedom, blackhole, dns and http outbounds, with observatory and leastPing balancers.
# A vless (REALITY, WebSocket/TLS) server cannot be had: a vless outbound is a direct connection
# from this machine to the requested destination, never to the server the configuration names; it
# leaves from that server's address (the server's exit) when this machine holds it, see
# stubs/setup-hosts.sh.
# DNS-over-HTTPS servers are answered by this machine's resolver. TUN inbounds pass -test only.
import base64, hashlib, ipaddress, json, os, random, re, socket, ssl, struct, sys, threading, time
from urllib.parse import urlsplit

P = 2 ** 255 - 19


def x25519(k, u=9):
    # RFC 7748 section 5: Montgomery ladder over Curve25519 on a clamped scalar.
    k = int.from_bytes(k, 'little') & ~7 & ~(1 << 255) | 1 << 254
    x2, z2, x3, z3, swap = 1, 0, u, 1, 0
    for t in range(254, -1, -1):
        b = k >> t & 1
        if swap ^ b:
            x2, x3, z2, z3 = x3, x2, z3, z2
        swap = b
        a, bb, c, d = x2 + z2, x2 - z2, x3 + z3, x3 - z3
        aa, bb2, da, cb = a * a % P, bb * bb % P, d * a % P, c * bb % P
        e = aa - bb2
        x3, z3 = (da + cb) ** 2 % P, u * (da - cb) ** 2 % P
        x2, z2 = aa * bb2 % P, e * (aa + 121665 * e) % P
    if swap:
        x2, z2 = x3, z3
    return (x2 * pow(z2, P - 2, P) % P).to_bytes(32, 'little')


def keys(args):
    if '-i' in args:
        text = args[args.index('-i') + 1].replace('+', '-').replace('/', '_').rstrip('=')
        key = bytearray(base64.urlsafe_b64decode(text + '=' * (-len(text) % 4)))
        if len(key) != 32:
            sys.exit('invalid private key')
    else:
        key = bytearray(os.urandom(32))
    key[0] &= 248
    key[31] = key[31] & 127 | 64
    public = x25519(bytes(key))
    text = (lambda b: base64.b64encode(b).decode()) if '--std-encoding' in args else \
        (lambda b: base64.urlsafe_b64encode(b).decode().rstrip('='))
    # Hash32 here is a SHA-256 fingerprint of the public key.
    print('PrivateKey: %s\nPassword (PublicKey): %s\nHash32: %s' % (text(key), text(public), text(hashlib.sha256(public).digest())))


def nets(items):
    # CIDRs become (version, network, mask) integers so a match is one AND per entry.
    out = []
    for text in items:
        if text.startswith(('geoip:', 'ext:')):
            raise ValueError('no geodata for ' + text)
        n = ipaddress.ip_network(text, strict=False)
        out.append((n.version, int(n.network_address), int(n.netmask)))
    return out


def ports(spec):
    out = []
    for part in str(spec).split(','):
        low, _, high = part.strip().partition('-')
        low, high = int(low), int(high or low)
        if not 0 < low <= high <= 65535:
            raise ValueError('bad port ' + str(spec))
        out.append((low, high))
    return out


def domain_match(pattern, name):
    if pattern.startswith('geosite:') or pattern.startswith('ext:'):
        raise ValueError('no geodata for ' + pattern)
    kind, _, value = pattern.partition(':') if ':' in pattern else ('keyword', '', pattern)
    value = value.lower()
    if kind == 'full':
        return name == value
    if kind == 'domain':
        return name == value or name.endswith('.' + value)
    if kind == 'regexp':
        return re.search(value, name) is not None
    return value in name


def seconds(text):
    m = re.fullmatch(r'(\d+)(ms|s|m|h)', str(text))
    return int(m.group(1)) * {'ms': 0.001, 's': 1, 'm': 60, 'h': 3600}[m.group(2)] if m else 60


def check(cfg):
    # Raises ValueError for a configuration the core could not start; returns prepared rules.
    outs = [o.get('tag', '') for o in cfg.get('outbounds') or []]
    if not outs or len(set(outs)) != len(outs):
        raise ValueError('outbound tags must be present and unique')
    for o in cfg['outbounds']:
        p, s = o.get('protocol'), o.get('settings') or {}
        if p not in ('freedom', 'blackhole', 'dns', 'http', 'vless'):
            raise ValueError('unknown outbound protocol %r' % p)
        if p == 'http' and not all(x['address'] and ports(x['port']) for x in s['servers']) or \
                p == 'vless' and not (s.get('vnext') or [s])[0].get('address'):
            raise ValueError('outbound %s has no server' % o.get('tag'))
    for i in cfg.get('inbounds') or []:
        p, s = i.get('protocol'), i.get('settings') or {}
        if p not in ('http', 'socks', 'tun'):
            raise ValueError('unknown inbound protocol %r' % p)
        if p != 'tun':
            ports(i['port']), ipaddress.ip_address(i.get('listen', '0.0.0.0'))
        if any(not (a['user'] and a['pass']) for a in s.get('accounts') or []):
            raise ValueError('bad account')
    routing = cfg.get('routing') or {}
    balancers = {b['tag']: b for b in routing.get('balancers') or []}
    for b in balancers.values():
        if b.get('fallbackTag', outs[0]) not in outs or (b.get('strategy') or {}).get('type', 'random') not in ('random', 'leastPing', 'roundRobin', 'leastLoad'):
            raise ValueError('bad balancer ' + b['tag'])
    rules = []
    for r in routing.get('rules') or []:
        r = dict(r)
        if not (r.get('outboundTag') in outs or r.get('balancerTag') in balancers):
            raise ValueError('rule without a known outbound or balancer')
        if not any(k in r for k in ('inboundTag', 'domain', 'ip', 'port', 'network')):
            raise ValueError('rule has no condition this core can match')
        if 'ip' in r:
            r['ip'] = nets(r['ip'])
        if 'port' in r:
            r['port'] = ports(r['port'])
        for d in r.get('domain') or []:
            domain_match(d, '')
        rules.append(r)
    dns = cfg.get('dns') or {}
    for v in (dns.get('hosts') or {}).values():
        if not isinstance(v, (str, list)):
            raise ValueError('bad hosts entry')
    for s in dns.get('servers') or []:
        if not isinstance(s if isinstance(s, str) else s['address'], str):
            raise ValueError('bad dns server')
    return rules, balancers


# ---- runtime -----------------------------------------------------------------------------

CFG, OUTS, RULES, BALANCERS, HEALTH = {}, {}, [], {}, {}


def is_ip(host):
    try:
        return ipaddress.ip_address(host) is not None
    except ValueError:
        return False


def recvn(s, n):
    data = b''
    while len(data) < n:
        d = s.recv(n - len(data))
        if not d:
            raise EOFError()
        data += d
    return data


def read_head(s):
    head = b''
    while not head.endswith(b'\r\n\r\n'):
        d = s.recv(1)
        if not d or len(head) > 65536:
            return b''
        head += d
    return head


def dns_message(name):
    return os.urandom(2) + b'\x01\x00\x00\x01\x00\x00\x00\x00\x00\x00' + \
        b''.join(bytes([len(p)]) + p.encode() for p in name.split('.') if p) + b'\x00\x00\x01\x00\x01'


def dns_answers(m):
    if m[3] & 15:
        return []
    i, found = 12, []
    for n in range(struct.unpack('>H', m[4:6])[0] + struct.unpack('>H', m[6:8])[0]):
        while m[i] and m[i] < 192:
            i += m[i] + 1
        i += 2 if m[i] else 1
        if n >= struct.unpack('>H', m[4:6])[0]:
            kind, length = struct.unpack('>H', m[i:i + 2])[0], struct.unpack('>H', m[i + 8:i + 10])[0]
            if kind == 1 and length == 4:
                found.append(socket.inet_ntoa(m[i + 10:i + 14]))
            i += 10 + length
        else:
            i += 4
    return found


def dns_query(server, name):
    address, port = (server['address'], server.get('port', 53)) if isinstance(server, dict) else (server, 53)
    wait = (server.get('timeoutMs', 4000) if isinstance(server, dict) else 4000) / 1000.0
    if address == 'localhost' or address.startswith('https'):
        return sorted({a[4][0] for a in socket.getaddrinfo(name, None, socket.AF_INET, socket.SOCK_STREAM)})
    tcp = address.startswith('tcp')
    address = re.sub(r'^[a-z+]+://', '', address)
    if ':' in address:
        address, port = address.rsplit(':', 1)
    query = dns_message(name)
    if tcp:
        with socket.create_connection((address, int(port)), wait) as s:
            s.sendall(struct.pack('>H', len(query)) + query)
            return dns_answers(recvn(s, struct.unpack('>H', recvn(s, 2))[0]))
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        s.settimeout(wait)
        s.sendto(query, (address, int(port)))
        return dns_answers(s.recv(4096))


def resolve(name):
    # IPv4 only: hosts first, then the servers whose domains match, then the fallback servers.
    name = name.lower().rstrip('.')
    dns = CFG.get('dns') or {}
    hosts = {k.lower(): v for k, v in (dns.get('hosts') or {}).items()}
    if name in hosts:
        return [hosts[name]] if isinstance(hosts[name], str) else list(hosts[name])
    servers = dns.get('servers') or []
    domains = lambda s: s.get('domains') if isinstance(s, dict) else None
    order = [s for s in servers if domains(s) and any(domain_match(d, name) for d in domains(s))]
    if not (dns.get('disableFallback') or order and dns.get('disableFallbackIfMatch')):
        order += [s for s in servers if s not in order and not (isinstance(s, dict) and s.get('skipFallback'))]
    for s in order or servers[:1]:
        try:
            found = dns_query(s, name)
            if found:
                return found
        except (OSError, IndexError, struct.error, EOFError):
            pass
        if isinstance(s, dict) and s.get('finalQuery'):
            break
    return []


def pick(tag):
    b = BALANCERS[tag]
    subjects = [t for t in OUTS if any(t.startswith(p) for p in b.get('selector') or [])]
    if 'observatory' not in CFG:
        return random.choice(subjects) if subjects else b.get('fallbackTag')
    live = sorted((HEALTH[t], t) for t in subjects if HEALTH.get(t) is not None)
    if not live:
        return b.get('fallbackTag')
    return live[0][1] if (b.get('strategy') or {}).get('type') == 'leastPing' else random.choice(live)[1]


def route(inbound, host, port, domain):
    strategy = (CFG.get('routing') or {}).get('domainStrategy', 'AsIs')
    addresses = [host] if is_ip(host) else None
    for r in RULES:
        if 'inboundTag' in r and inbound not in r['inboundTag'] or 'network' in r and 'tcp' not in r['network'] \
                or 'port' in r and not any(low <= port <= high for low, high in r['port']) \
                or 'domain' in r and not (domain and any(domain_match(d, domain) for d in r['domain'])):
            continue
        if 'ip' in r:
            if addresses is None:
                addresses = resolve(host) if strategy != 'AsIs' else []
            values = [ipaddress.ip_address(a) for a in addresses]
            if not any(v.version == n[0] and int(v) & n[2] == n[1] for v in values for n in r['ip']):
                continue
        return r.get('outboundTag') or pick(r['balancerTag'])
    return CFG['outbounds'][0].get('tag', '')


def held(address):
    # The address itself when it is an IPv4 address a socket can be bound to here, else None.
    try:
        with socket.socket() as s:
            s.bind((str(ipaddress.IPv4Address(address)), 0))
        return address
    except (OSError, ValueError):
        return None


def dial(tag, host, port):
    o = OUTS[tag]
    s = o.get('settings') or {}
    strategy = o.get('targetStrategy') or s.get('domainStrategy') or s.get('targetStrategy') or 'AsIs'
    if strategy != 'AsIs' and not is_ip(host):
        found = resolve(host)
        if not found:
            raise OSError('no address for ' + host)
        host = found[0]
    if o['protocol'] == 'http':
        server = s['servers'][0]
        u = socket.create_connection((server['address'], int(server['port'])), 10)
        target = ('[%s]:%d' if ':' in host else '%s:%d') % (host, port)
        u.sendall(('CONNECT %s HTTP/1.1\r\nHost: %s\r\n\r\n' % (target, target)).encode())
        if read_head(u).split(b' ')[1:2] != [b'200']:
            u.close()
            raise OSError('upstream refused CONNECT')
        return u
    # freedom, and vless as a direct connection from this machine (see the top of this file) that
    # leaves from the server's address, its exit, when this machine holds it (else from sendThrough).
    source = o['protocol'] == 'vless' and held((s.get('vnext') or [s])[0]['address']) or o.get('sendThrough')
    return socket.create_connection((host, port), 10, (source, 0) if source else None)


def dns_out(c, buffer):
    # Answers DNS over this TCP stream (A records from the core's own DNS), like the dns outbound.
    while True:
        while len(buffer) < 2 or len(buffer) < 2 + struct.unpack('>H', buffer[:2])[0]:
            d = c.recv(4096)
            if not d:
                return
            buffer += d
        n = struct.unpack('>H', buffer[:2])[0]
        m, buffer = buffer[2:2 + n], buffer[2 + n:]
        i, labels = 12, []
        while m[i]:
            labels.append(m[i + 1:i + 1 + m[i]].decode('latin-1'))
            i += m[i] + 1
        a = m[i + 1:i + 3] == b'\x00\x01'
        found = resolve('.'.join(labels)) if a else []
        r = m[:2] + bytes([0x81, 0x83 if a and not found else 0x80]) + m[4:6] + struct.pack('>HHH', len(found), 0, 0) + \
            m[12:i + 5] + b''.join(b'\xc0\x0c\x00\x01\x00\x01\x00\x00\x00\x3c\x00\x04' + socket.inet_aton(x) for x in found)
        c.sendall(struct.pack('>H', len(r)) + r)


def pipe(a, b):
    try:
        while True:
            d = a.recv(65536)
            if not d:
                break
            b.sendall(d)
    except OSError:
        pass
    try:
        b.shutdown(socket.SHUT_WR)
    except OSError:
        pass


def forward(c, inbound, host, port, first):
    sniffing = inbound.get('sniffing') or {}
    domain = None if is_ip(host) else host.lower()
    if sniffing.get('enabled') and 'http' in (sniffing.get('destOverride') or []):
        if not first:
            c.settimeout(0.3)
            try:
                first = c.recv(65536)
                if not first:
                    return
            except socket.timeout:
                pass
            c.settimeout(None)
        found = re.match(rb'[A-Z]+ \S+ HTTP/1\.[01]\r\n(?:.*\r\n)*?Host:[ \t]*([^\s:]+|\[[^\]]+\])', first, re.I)
        if found:
            domain = found.group(1).decode('latin-1').lower().strip('[]')
            if not sniffing.get('routeOnly'):
                host = domain
    tag = route(inbound.get('tag'), host, port, domain)
    o = OUTS.get(tag)
    if o is None or o['protocol'] == 'blackhole':
        return
    if o['protocol'] == 'dns':
        return dns_out(c, first)
    with dial(tag, host, port) as u:
        u.sendall(first)
        other = threading.Thread(target=pipe, args=(c, u), daemon=True)
        other.start()
        pipe(u, c)
        other.join()


def http_in(c, inbound):
    head = read_head(c).decode('latin-1')
    if not head:
        return
    lines = head.split('\r\n')[:-2]
    method, target, version = lines[0].split(' ', 2)
    accounts = (inbound.get('settings') or {}).get('accounts')
    if accounts:
        given = [l.split(':', 1)[1].strip() for l in lines[1:] if l.lower().startswith('proxy-authorization:')]
        allowed = ['Basic ' + base64.b64encode(('%s:%s' % (a['user'], a['pass'])).encode()).decode() for a in accounts]
        if not given or given[0] not in allowed:
            c.sendall(b'HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm="proxy"\r\n'
                      b'Content-Length: 0\r\nConnection: close\r\n\r\n')
            # The client closes first after this complete reply, so no TIME_WAIT stays on this port.
            c.settimeout(5)
            while c.recv(65536):
                pass
            return
    if method == 'CONNECT':
        host, _, port = target.rpartition(':')
        c.sendall(b'HTTP/1.1 200 Connection established\r\n\r\n')
        return forward(c, inbound, host.strip('[]'), int(port), b'')
    url = urlsplit(target)
    if not url.hostname:
        c.sendall(b'HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n')
        return
    path = (url.path or '/') + ('?' + url.query if url.query else '')
    kept = ''.join(l + '\r\n' for l in lines[1:] if not l.lower().startswith('proxy-'))
    forward(c, inbound, url.hostname, url.port or 80, ('%s %s %s\r\n%s\r\n' % (method, path, version, kept)).encode('latin-1'))


def socks_in(c, inbound):
    version, count = recvn(c, 2)
    if version != 5 or 0 not in recvn(c, count):
        return c.sendall(b'\x05\xff')
    c.sendall(b'\x05\x00')
    _, command, _, kind = recvn(c, 4)
    host = socket.inet_ntoa(recvn(c, 4)) if kind == 1 else socket.inet_ntop(socket.AF_INET6, recvn(c, 16)) \
        if kind == 4 else recvn(c, recvn(c, 1)[0]).decode('latin-1')
    port = struct.unpack('>H', recvn(c, 2))[0]
    if command != 1:
        return c.sendall(b'\x05\x07\x00\x01' + bytes(6))
    c.sendall(b'\x05\x00\x00\x01' + bytes(6))
    forward(c, inbound, host, port, b'')


def handle(c, inbound):
    try:
        (http_in if inbound['protocol'] == 'http' else socks_in)(c, inbound)
    except (OSError, EOFError, ValueError, IndexError, KeyError, UnicodeError):
        pass
    c.close()


def listen(inbound):
    s = socket.socket(socket.AF_INET6 if ':' in inbound.get('listen', '') else socket.AF_INET)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind((inbound.get('listen', '0.0.0.0'), int(inbound['port'])))
    s.listen(128)

    def accept():
        while True:
            c, _ = s.accept()
            threading.Thread(target=handle, args=(c, inbound), daemon=True).start()
    threading.Thread(target=accept, daemon=True).start()


def probe(tag, url):
    # One GET of the probe URL through the outbound; the delay counts only when a reply arrives.
    start = time.monotonic()
    try:
        u = dial(tag, url.hostname, url.port or (443 if url.scheme == 'https' else 80))
        u.settimeout(5)
        if url.scheme == 'https':
            u = ssl.create_default_context().wrap_socket(u, server_hostname=url.hostname)
        with u:
            u.sendall(('GET %s HTTP/1.1\r\nHost: %s\r\nConnection: close\r\n\r\n' % (url.path or '/', url.netloc)).encode())
            HEALTH[tag] = time.monotonic() - start if read_head(u).startswith(b'HTTP/1.') else None
    except Exception:
        HEALTH[tag] = None


def observe(o):
    url = urlsplit(o.get('probeURL') or o.get('probeUrl') or o.get('url') or 'https://www.google.com/generate_204')
    while True:
        for tag in [t for t in OUTS if any(t.startswith(p) for p in o.get('subjectSelector') or [])]:
            threading.Thread(target=probe, args=(tag, url), daemon=True).start()
        time.sleep(seconds(o.get('probeInterval') or o.get('interval') or '1m'))


def main(args):
    parent = os.getppid()
    if args[:1] == ['x25519']:
        return keys(args)
    if args[:1] != ['run'] or '-c' not in args:
        sys.exit('usage: xray x25519 [--std-encoding] [-i KEY] | xray run [-test] -format json -c stdin:|FILE')
    source = args[args.index('-c') + 1]
    try:
        cfg = json.loads(sys.stdin.read() if source == 'stdin:' else open(source, encoding='utf-8-sig').read())
        rules, balancers = check(cfg)
    except (ValueError, KeyError, TypeError, AttributeError, IndexError, OSError) as error:
        sys.exit('Failed to start: invalid configuration: %r' % (error,))
    if '-test' in args:
        return print('Configuration OK.')
    if any(i['protocol'] == 'tun' for i in cfg.get('inbounds') or []):
        sys.exit('Failed to start: this stand-in cannot create TUN devices')
    CFG.update(cfg)
    OUTS.update((o.get('tag', ''), o) for o in cfg['outbounds'])
    RULES.extend(rules)
    BALANCERS.update(balancers)
    for inbound in cfg.get('inbounds') or []:
        listen(inbound)
    if 'observatory' in cfg:
        threading.Thread(target=observe, args=(cfg['observatory'],), daemon=True).start()
    # Like the kill-on-close job the client puts the core in on Windows: end when the client has gone.
    while os.getppid() == parent:
        time.sleep(1)


if __name__ == '__main__':
    main(sys.argv[1:])
