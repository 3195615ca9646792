#!/bin/sh
# Points the client's host names at this machine so nothing reaches a real outside host (run as root):
# /etc/hosts entries -> 127.0.0.1, a local CA and server certificate for those names (kept outside git
# in $QUARATRA_STUB_DIR, default /tmp/quaratra-stub), the CA trusted system-wide and by Mono, the VPN
# server address the stub hands out (203.0.113.10) on the loopback interface as the server's exit (the
# core stand-in's vless connections leave from it), then the stub control server
# (stubs/server/quaratra_stub.py) started on 127.0.0.1:443 unless it already runs.
# Its console (e-mail outbox: verification and reset codes) is $QUARATRA_STUB_DIR/stub.log.
# Extra arguments go to the stub, e.g. --release-version 0.5.29 to announce its installer as newer.
set -e
DIR=${QUARATRA_STUB_DIR:-/tmp/quaratra-stub}
STUB=$(cd "$(dirname "$0")" && pwd)/server/quaratra_stub.py
HOSTS="quaratra.example vpn-server.example control.example api.quaratra.example api1.quaratra.example
 ru.quaratra.example backup1.quaratra.example backup2.quaratra.example
 api.ipify.org ipv4.icanhazip.com www.gstatic.com www.youtube.com pay.platega.io"
mkdir -p "$DIR"
for h in $HOSTS; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$h([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
ip -4 addr show dev lo | grep -q ' 203\.0\.113\.10/' || ip addr add 203.0.113.10/32 dev lo
if [ ! -s "$DIR/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=Quaratra stub CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$DIR/ca.key" -out "$DIR/ca.crt" 2>/dev/null
fi
SAN=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)IP:127.0.0.1
printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$SAN" > "$DIR/server.ext"
openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=quaratra.example" -keyout "$DIR/server.key" -out "$DIR/server.csr" 2>/dev/null
openssl x509 -req -sha256 -days 825 -in "$DIR/server.csr" -CA "$DIR/ca.crt" -CAkey "$DIR/ca.key" -CAcreateserial \
  -extfile "$DIR/server.ext" -out "$DIR/server.crt" 2>/dev/null
chmod 600 "$DIR/ca.key" "$DIR/server.key"
if ! cmp -s "$DIR/ca.crt" /usr/local/share/ca-certificates/quaratra-stub-ca.crt; then
  cp "$DIR/ca.crt" /usr/local/share/ca-certificates/quaratra-stub-ca.crt
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
if [ -s "$DIR/stub.pid" ] && kill -0 "$(cat "$DIR/stub.pid")" 2>/dev/null; then
  echo "stub already running (pid $(cat "$DIR/stub.pid")); log: $DIR/stub.log"
  exit 0
fi
nohup python3 "$STUB" --cert "$DIR/server.crt" --key "$DIR/server.key" "$@" >> "$DIR/stub.log" 2>&1 &
echo $! > "$DIR/stub.pid"
python3 - <<'EOF'
import time, urllib.request
for attempt in range(20):
    try:
        urllib.request.urlopen("https://quaratra.example/api/v1/status", timeout=2).read(); break
    except OSError:
        if attempt == 19: raise
        time.sleep(0.5)
EOF
echo "stub running (pid $(cat "$DIR/stub.pid")); e-mail outbox and log: $DIR/stub.log"
