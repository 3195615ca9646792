#!/usr/bin/env python3
"""Stand-in for the Quaratra control server, which can't be had here: the account API
(https://quaratra.example/api/v1/account/...), the device API at the profile's server
(https://vpn-server.example/api/v1/devices..., /proxy) and the device proxy that /proxy grants (CONNECT
on this port), the status preflight, the update manifest and installer download; also for the
public-IP services api.ipify.org / ipv4.icanhazip.com (they answer with the address they see),
www.gstatic.com and www.youtube.com /generate_204 and the pay.platega.io payment page.

State (accounts, sessions, e-mail challenges, devices, access expiry, orders, tickets) lives in
memory. Codes a real server would e-mail are printed to stdout as "OUTBOX ..." lines. Billing
stand-in: orders stay unpaid; only a test's own call POST /__stub__/orders/<id>/paid marks one paid
(POST /__stub__/release {"version": "0.5.29"} re-announces the served installer, also test-only).
Started by stubs/setup-hosts.sh (hosts entries, local CA, TLS on 127.0.0.1:443).
"""
import argparse, base64, hashlib, hmac, html, json, math, os, re, secrets, select, socket, ssl, threading, time, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

DAY = 86400
DEVICE_HOST = "vpn-server.example"
UPGRADE_RATE = 60  # ₽ per added device per 30 days, charged for the remaining term only
PLANS = [{"id": str(uuid.uuid5(uuid.NAMESPACE_URL, "quaratra-plan-%d-%d" % (m, d))), "name": "%d мес." % m,
          "months": m, "devices": d, "priceRub": round(base * m * factor), "enabled": True}
         for m, factor in ((1, 1), (3, 0.95), (6, 0.9), (12, 0.85)) for d, base in ((1, 150), (3, 250), (5, 350))]
PAYMENTS = {"enabled": True, "provider": "platega",
            "methods": [{"id": 44, "minimumRub": 1, "maximumRub": 100000}, {"id": 36, "minimumRub": 10, "maximumRub": 100000}]}
WG_SERVER_KEY = base64.b64encode(secrets.token_bytes(32)).decode()

lock = threading.Lock()
users, emails, sessions, challenges, resets, codes, devices, orders, tickets = {}, {}, {}, {}, {}, {}, {}, {}, []
release = {"file": None, "version": "0.5.28"}


class Fail(Exception):
    def __init__(self, status, error):
        super().__init__(error)
        self.status, self.error = status, error


def now():
    return int(time.time())


def iso(t):
    return datetime.fromtimestamp(t, timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def outbox(to, subject, code):
    print("OUTBOX to=%s | %s: %s" % (to, subject, code), flush=True)


def six_digits():
    return "%06d" % secrets.randbelow(10 ** 6)


def pw_hash(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode(), salt, 20000)


def text(body, key, low=1, high=256):
    value = body.get(key)
    if not isinstance(value, str) or not low <= len(value) <= high:
        raise Fail(400, "Некорректное поле «%s»." % key)
    return value


def email_of(body):
    value = text(body, "email", 3, 254).strip().lower()
    if not re.fullmatch(r"[^\s@]+@[^\s@]+\.[^\s@]+", value):
        raise Fail(400, "Укажите адрес электронной почты.")
    return value


def password_of(body):
    value = text(body, "password", 1, 128)
    if len(value) < 8:
        raise Fail(400, "Пароль должен содержать от 8 до 128 символов.")
    return value


def check_code(store, key, code, what):
    entry = store.get(key)
    if entry is None or entry["expires"] <= now():
        store.pop(key, None)
        raise Fail(400, "Код устарел. Запросите новый код.")
    if not hmac.compare_digest(entry["code"].encode(), str(code).encode()):
        entry["attempts"] += 1
        if entry["attempts"] >= 5:
            del store[key]
        raise Fail(400, "Неверный код %s." % what)
    del store[key]
    return entry


def used_devices(user):
    return sum(1 for d in devices.values() if d["user"] == user["id"] and not d["revoked"])


def active(user):
    return user["expires"] > now()


def upgrade_price(user, count):
    return max(1, math.ceil((count - user["maxDevices"]) * UPGRADE_RATE * (user["expires"] - now()) / (30 * DAY)))


def policy(user):
    paid, current = active(user) and not user["trial"], user["maxDevices"]
    upgrades = [{"devices": d, "fromDevices": current, "priceRub": upgrade_price(user, d), "expiresAt": iso(user["expires"])}
                for d in range(current + 1, min(current + 4, 10) + 1)] if paid else []
    return {"minimumDevices": current if paid else 1, "currentDevices": current, "renewalMonths": 1,
            "renewalDevicesOnly": False, "deviceUpgrades": upgrades}


def order_json(o):
    data = {k: o[k] for k in ("id", "kind", "months", "devices", "priceRub", "paymentMethod", "status", "createdAt")}
    data["canPay"] = o["status"] == "unpaid"
    if o["kind"] == "devices":
        data.update(upgradeFromDevices=o["fromDevices"], upgradeExpiresAt=o["upgradeExpiresAt"])
    return data


def summary(user):
    return {
        "user": {"id": user["id"], "email": user["email"], "verified": user["verified"], "blocked": False},
        "subscription": {"active": active(user), "expiresAt": iso(user["expires"]), "maxDevices": user["maxDevices"],
                         "usedDevices": used_devices(user), "trial": user["trial"]},
        "devices": [{k: d[k] for k in ("id", "name", "kind", "platform", "createdAt", "revoked")}
                    for d in devices.values() if d["user"] == user["id"]],
        "orders": [order_json(o) for o in reversed(list(orders.values())) if o["user"] == user["id"]],
        "purchasePolicy": policy(user),
    }


def signed_in(user):
    token = secrets.token_hex(32)
    sessions[token] = user["id"]
    return dict(summary(user), accessToken=token)


def account(token):
    user = users.get(sessions.get(token or ""))
    if user is None:
        raise Fail(401, "Сессия завершена. Войдите снова.")
    return user


def challenge_reply(key, expires):
    return {"challengeId": key, "resendAfterSeconds": 60, "expiresInSeconds": expires}


# ---- account API: /api/v1/account/<path> ----

def register(m, q, body, token, host):
    email, password = email_of(body), password_of(body)
    user = users.get(emails.get(email))
    if user is not None and user["verified"]:
        raise Fail(409, "Аккаунт с этой почтой уже есть. Войдите или восстановите пароль.")
    if user is None:
        user = {"id": str(uuid.uuid4()), "email": email, "verified": False, "expires": 0, "maxDevices": 1, "trial": False}
        users[user["id"]], emails[email] = user, user["id"]
    user["salt"] = secrets.token_bytes(16)
    user["hash"] = pw_hash(password, user["salt"])
    key = secrets.token_hex(16)
    challenges[key] = {"user": user["id"], "code": six_digits(), "expires": now() + 900, "resendAt": now() + 60, "attempts": 0}
    outbox(email, "код подтверждения регистрации", challenges[key]["code"])
    return 200, challenge_reply(key, 900)


def verify(m, q, body, token, host):
    user = users[check_code(challenges, text(body, "challenge", 1, 128), body.get("code"), "подтверждения")["user"]]
    if not user["verified"]:
        # A new account starts with the trial: 3 days on 1 device.
        user.update(verified=True, expires=now() + 3 * DAY, maxDevices=1, trial=True)
    return 200, signed_in(user)


def resend(m, q, body, token, host):
    entry = challenges.get(text(body, "challenge", 1, 128))
    if entry is None or entry["expires"] <= now():
        raise Fail(400, "Код устарел. Зарегистрируйтесь ещё раз.")
    if entry["resendAt"] > now():
        raise Fail(429, "Подождите %d с перед повторной отправкой." % (entry["resendAt"] - now()))
    entry.update(code=six_digits(), expires=now() + 900, resendAt=now() + 60, attempts=0)
    outbox(users[entry["user"]]["email"], "код подтверждения регистрации", entry["code"])
    return 200, {"resendAfterSeconds": 60}


def login(m, q, body, token, host):
    email, password = email_of(body), text(body, "password", 1, 128)
    user = users.get(emails.get(email))
    if user is None or not hmac.compare_digest(user["hash"], pw_hash(password, user["salt"])):
        raise Fail(401, "Неверный пароль или адрес почты.")
    if not user["verified"]:
        raise Fail(403, "Почта не подтверждена. Зарегистрируйтесь ещё раз, чтобы получить новый код.")
    return 200, signed_in(user)


def me(m, q, body, token, host):
    return 200, summary(account(token))


def logout(m, q, body, token, host):
    account(token)
    del sessions[token]
    return 200, {}


def reset_request(m, q, body, token, host):
    email, key = email_of(body), secrets.token_hex(32)
    user = users.get(emails.get(email))
    # The reply is the same whether or not the account exists; only a real account gets a code.
    if user is not None and user["verified"]:
        resets[key] = {"user": user["id"], "code": six_digits(), "expires": now() + 600, "attempts": 0}
        outbox(email, "код восстановления пароля", resets[key]["code"])
    return 200, challenge_reply(key, 600)


def reset_confirm(m, q, body, token, host):
    key, password = text(body, "challengeId", 64, 64), password_of(body)
    user = users[check_code(resets, key, body.get("code"), "восстановления")["user"]]
    user["salt"] = secrets.token_bytes(16)
    user["hash"] = pw_hash(password, user["salt"])
    for t in [t for t, u in sessions.items() if u == user["id"]]:
        del sessions[t]
    return 200, {"message": "Пароль изменён. Войдите с новым паролем.", "email": user["email"]}


def config(m, q, body, token, host):
    return 200, {"registrationEnabled": True, "payments": PAYMENTS, "plans": PLANS}


def access_code(m, q, body, token, host):
    user = account(token)
    if not active(user):
        raise Fail(403, "Доступ не активен. Выберите тариф.")
    if used_devices(user) >= user["maxDevices"]:
        raise Fail(409, "Все места подписки заняты. Отключите устройство или добавьте места.")
    code = secrets.token_hex(12)
    codes[code] = {"user": user["id"], "expires": now() + 600}
    return 200, {"accessCode": code, "expiresInSeconds": 600}


def remove_device(m, q, body, token, host):
    user = account(token)
    device = devices.get(m.group(1))
    if device is None or device["user"] != user["id"] or device["revoked"]:
        raise Fail(404, "Устройство не найдено.")
    device["revoked"] = True
    return 200, summary(user)


def new_order(user, **fields):
    for o in orders.values():
        if o["user"] == user["id"] and o["status"] == "unpaid" and all(o.get(k) == v for k, v in fields.items() if k != "priceRub"):
            return o
    order = dict(fields, id=str(uuid.uuid4()), user=user["id"], status="unpaid", paymentMethod=None, createdAt=iso(now()))
    orders[order["id"]] = order
    return order


def create_order(m, q, body, token, host):
    user = account(token)
    plan = next((p for p in PLANS if p["id"] == body.get("planId") and p["enabled"]), None)
    if plan is None:
        raise Fail(404, "Тариф не найден.")
    if body.get("amountRub") != plan["priceRub"]:
        raise Fail(409, "Цена тарифа изменилась. Обновите тарифы.")
    if plan["devices"] < policy(user)["minimumDevices"]:
        raise Fail(409, "Количество устройств нельзя уменьшить.")
    order = new_order(user, kind="plan", planId=plan["id"], months=plan["months"], devices=plan["devices"], priceRub=plan["priceRub"])
    return 200, {"order": order_json(order)}


def upgrade_order(m, q, body, token, host):
    user = account(token)
    quote = next((u for u in policy(user)["deviceUpgrades"] if u["devices"] == body.get("devices")), None)
    # The client pays the price it was shown; a quote that fell since (less time left) is never undercut.
    if quote is None or body.get("fromDevices") != quote["fromDevices"] or body.get("expiresAt") != quote["expiresAt"] \
            or not isinstance(body.get("priceRub"), int) or body["priceRub"] < quote["priceRub"]:
        raise Fail(409, "Условия добавления устройств изменились. Обновите расчёт.")
    order = new_order(user, kind="devices", planId=None, months=0, devices=quote["devices"], priceRub=body["priceRub"],
                      fromDevices=quote["fromDevices"], upgradeExpiresAt=quote["expiresAt"])
    return 200, {"order": order_json(order)}


def payment(m, q, body, token, host):
    user = account(token)
    order = orders.get(m.group(1))
    if order is None or order["user"] != user["id"]:
        raise Fail(404, "Заказ не найден.")
    if order["status"] != "unpaid":
        raise Fail(409, "Заказ уже оплачен.")
    method = body.get("paymentMethod")
    if method not in [x["id"] for x in PAYMENTS["methods"]] or order["paymentMethod"] not in (None, method):
        raise Fail(409, "Этот способ оплаты недоступен для заказа.")
    order["paymentMethod"] = method
    return 200, {"paymentUrl": "https://pay.platega.io/pay/" + order["id"]}


def ticket_json(t):
    return {k: t[k] for k in ("id", "number", "subject", "message", "status", "createdAt")}


def new_ticket(m, q, body, token, host):
    user = account(token)
    subject, message = text(body, "subject", 0, 1000).strip(), text(body, "message", 0, 5000).strip()
    if not 3 <= len(subject) <= 120 or not 10 <= len(message) <= 2000:
        raise Fail(400, "Тема — от 3 до 120 символов, сообщение — от 10 до 2000.")
    request_id = text(body, "requestId", 36, 36)
    for t in tickets:
        if t["user"] == user["id"] and t["requestId"] == request_id:
            return 200, {"ticket": ticket_json(t)}
    t = {"id": str(uuid.uuid4()), "number": len(tickets) + 1, "subject": subject, "message": message, "status": "open",
         "createdAt": iso(now()), "user": user["id"], "requestId": request_id}
    tickets.append(t)
    return 200, {"ticket": ticket_json(t)}


def list_tickets(m, q, body, token, host):
    user = account(token)
    limit = min(max(int(q.get("limit", ["20"])[0]), 1), 20)
    offset = max(int(q.get("offset", ["0"])[0]), 0)
    mine = [ticket_json(t) for t in reversed(tickets) if t["user"] == user["id"]]
    page = mine[offset:offset + limit]
    return 200, {"tickets": page, "total": len(mine), "nextOffset": offset + limit if offset + limit < len(mine) else None}


# ---- device API: <profile server>/api/v1/... ----

def device_of(token, need_access=True):
    device = next((d for d in devices.values() if d["token"] == token), None) if token else None
    if device is None or device["revoked"]:
        raise Fail(401, "Устройство отозвано.")
    if need_access and not active(users[device["user"]]):
        raise Fail(403, "Доступ завершён.")
    return device


def activation(device):
    return {
        "deviceId": device["id"], "accessToken": device["token"], "platform": "windows",
        "tunnel": {"addresses": ["10.77.%d.%d/32" % divmod(device["n"] + 2, 256)], "dns": ["1.1.1.1", "1.0.0.1"],
                   "endpoint": DEVICE_HOST + ":51820", "serverPublicKey": WG_SERVER_KEY, "allowedIps": ["0.0.0.0/0", "::/0"], "mtu": 1280},
        "xray": {"protocol": "vless", "transport": "ws", "server": "203.0.113.10", "port": 443, "serverName": DEVICE_HOST,
                 "path": "/quaratra-xray-v1", "id": device["xrayId"], "dns": ["1.1.1.1", "1.0.0.1"], "mtu": 1280},
        "expiresAt": iso(users[device["user"]]["expires"]),
    }


def activate(m, q, body, token, host):
    grant = codes.get(str(body.get("code", "")))
    if grant is None or grant["expires"] <= now():
        raise Fail(401, "Код доступа не принят или истёк.")
    if body.get("platform") != "windows":
        raise Fail(400, "Неподдерживаемая платформа.")
    public_key = text(body, "publicKey", 1, 256)
    user = users[grant["user"]]
    if not active(user):
        raise Fail(403, "Доступ не активен.")
    if used_devices(user) >= user["maxDevices"]:
        raise Fail(409, "Достигнут лимит устройств.")
    del codes[body["code"]]
    device = {"id": str(uuid.uuid4()), "user": user["id"], "name": str(body.get("clientName") or "Windows")[:64],
              "kind": "device", "platform": "windows", "createdAt": iso(now()), "revoked": False, "publicKey": public_key,
              "token": secrets.token_hex(32), "xrayId": str(uuid.uuid4()), "n": len(devices)}
    devices[device["id"]] = device
    return 200, activation(device)


def current_device(m, q, body, token, host):
    return 200, activation(device_of(token))


def revoke_current(m, q, body, token, host):
    device_of(token, False)["revoked"] = True
    return 200, {}


def device_access(m, q, body, token, host):
    user = users[device_of(token, False)["user"]]
    used = used_devices(user)
    return 200, {"active": active(user), "expiresAt": iso(user["expires"]), "maxDevices": user["maxDevices"], "usedDevices": used,
                 "remainingDevices": max(0, user["maxDevices"] - used), "trial": user["trial"], "accountLinked": True}


def proxy(m, q, body, token, host):
    device = device_of(token)
    return 200, {"proxy": {"scheme": "https", "host": host, "port": 443}, "username": device["id"],
                 "expiresAt": iso(users[device["user"]]["expires"])}


def installer():
    path = release["file"]
    if not path or not os.path.isfile(path):
        raise Fail(404, "Нет опубликованного выпуска.")
    with open(path, "rb") as f:
        return f.read(), os.path.getmtime(path)


def manifest(m, q, body, token, host):
    data, mtime = installer()
    return 200, {"version": release["version"], "url": "https://quaratra.example/downloads/QuaratraSetup.exe",
                 "sha256": hashlib.sha256(data).hexdigest(), "size": len(data),
                 "notes": "Выпуск %s (%s)." % (release["version"], os.path.basename(release["file"])), "publishedAt": iso(int(mtime))}


def status(m, q, body, token, host):
    return 200, {"status": "ok", "service": "quaratra"}


def mark_paid(m, q, body, token, host):
    # Test-only: the real server learns of a payment from the provider; nothing in the client calls this.
    order = orders.get(m.group(1))
    if order is None or order["status"] != "unpaid":
        raise Fail(404, "Неоплаченный заказ не найден.")
    user = users[order["user"]]
    if order["kind"] == "plan":
        user.update(expires=max(now(), user["expires"]) + order["months"] * 30 * DAY, maxDevices=order["devices"], trial=False)
    elif active(user) and iso(user["expires"]) == order["upgradeExpiresAt"] and user["maxDevices"] == order["fromDevices"]:
        user["maxDevices"] = order["devices"]
    else:
        raise Fail(409, "Условия заказа больше не подходят к подписке.")
    order["status"] = "paid"
    return 200, {"order": order_json(order)}


def publish(m, q, body, token, host):
    # Test-only: announce the served file under another version, e.g. a newer one, without a restart.
    release["version"] = text(body, "version", 5, 14)
    return 200, {"version": release["version"]}


A = "/api/v1/account/"
ROUTES = [(method, re.compile(pattern + r"\Z"), fn) for method, pattern, fn in [
    ("POST", A + "register", register), ("POST", A + "verify", verify), ("POST", A + "resend", resend),
    ("POST", A + "login", login), ("GET", A + "me", me), ("POST", A + "logout", logout),
    ("POST", A + "password-reset/request", reset_request), ("POST", A + "password-reset/confirm", reset_confirm),
    ("GET", A + "config", config), ("POST", A + "access-code", access_code),
    ("DELETE", A + "devices/([A-Za-z0-9_-]+)", remove_device), ("POST", A + "orders", create_order),
    ("POST", A + "orders/upgrade", upgrade_order), ("POST", A + "orders/([0-9a-f-]{36})/payment", payment),
    ("POST", A + "support/tickets", new_ticket), ("GET", A + "support/tickets", list_tickets),
    ("POST", "/api/v1/devices", activate), ("GET", "/api/v1/devices/current", current_device),
    ("DELETE", "/api/v1/devices/current", revoke_current), ("GET", "/api/v1/devices/current/access", device_access),
    ("GET", "/api/v1/proxy", proxy), ("GET", "/api/v1/status", status), ("GET", "/api/v1/updates/windows", manifest),
    ("POST", "/__stub__/orders/([0-9a-f-]{36})/paid", mark_paid), ("POST", "/__stub__/release", publish)]]


def payment_page(path):
    order = orders.get(path.rsplit("/", 1)[-1])
    if order is None:
        return 404, "<h1>Счёт не найден</h1>"
    return 200, ("<h1>Оплата (заглушка)</h1><p>Заказ %s: %s ₽, способ %s.</p><p>Статус: %s. Здесь оплата не проводится.</p>"
                 % (html.escape(order["id"]), order["priceRub"], order["paymentMethod"], "оплачен" if order["status"] == "paid" else "не оплачен"))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "QuaratraStub/1"
    timeout = 120

    def do_GET(self):
        self.dispatch()

    do_POST = do_DELETE = do_PUT = do_GET

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    break
                raw += chunk
        else:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not raw.strip():
            return {}
        try:
            data = json.loads(raw)
        except ValueError:
            raise Fail(400, "Некорректный JSON.")
        if not isinstance(data, dict):
            raise Fail(400, "Ожидался объект JSON.")
        return data

    def reply(self, code, data, kind):
        data = data if isinstance(data, bytes) else data.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def dispatch(self):
        host = (self.headers.get("Host") or "").rsplit(":", 1)[0].lower()
        url = urlsplit(self.path)
        try:
            body = self.body()
            if host in ("api.ipify.org", "ipv4.icanhazip.com"):
                return self.reply(200, self.client_address[0] + ("\n" if host != "api.ipify.org" else ""), "text/plain")
            if host in ("www.gstatic.com", "www.youtube.com") and url.path == "/generate_204":
                return self.reply(204, b"", "text/plain")
            if host == "pay.platega.io":
                with lock:
                    code, page = payment_page(url.path)
                return self.reply(code, page, "text/html; charset=utf-8")
            if url.path == "/downloads/QuaratraSetup.exe" and self.command == "GET":
                with lock:
                    data = installer()[0]
                return self.reply(200, data, "application/octet-stream")
            auth = self.headers.get("Authorization", "")
            token = auth[7:] if auth.startswith("Bearer ") else None
            matches = [(method, fn, m) for method, pattern, fn in ROUTES for m in [pattern.match(url.path)] if m]
            route = next(((fn, m) for method, fn, m in matches if method == self.command), None)
            if route is None:
                raise Fail(405 if matches else 404, "Метод не поддерживается." if matches else "Не найдено.")
            with lock:
                code, data = route[0](route[1], parse_qs(url.query), body, token, host)
        except Fail as failure:
            code, data = failure.status, {"error": failure.error}
        except (ValueError, KeyError, TypeError) as error:
            code, data = 400, {"error": "Некорректный запрос: %s" % error}
        self.reply(code, json.dumps(data, ensure_ascii=False), "application/json; charset=utf-8")

    def do_CONNECT(self):
        # The device proxy: Basic deviceId:accessToken of a device with access, else 407; the tunnel
        # goes to the requested host when it is on this machine (setup-hosts points the names there).
        auth, self.close_connection = self.headers.get("Proxy-Authorization", ""), True
        try:
            name, _, token = base64.b64decode(auth[6:] if auth.startswith("Basic ") else "").decode().partition(":")
            with lock:
                if device_of(token)["id"] != name:
                    raise Fail(407, "")
        except (Fail, ValueError):
            self.send_response(407)
            self.send_header("Proxy-Authenticate", 'Basic realm="proxy"')
            self.send_header("Content-Length", "0")
            return self.end_headers()
        try:
            host, _, port = self.path.rpartition(":")
            address = socket.gethostbyname(host.strip("[]"))
            if not address.startswith("127."):
                raise OSError("not on this machine")
            upstream = socket.create_connection((address, int(port)), 10)
        except (OSError, ValueError):
            return self.reply(502, b"", "text/plain")
        self.send_response(200, "Connection Established")
        self.end_headers()
        ends = [self.connection, upstream]
        with upstream:
            try:
                while True:
                    ready = ends[:1] if getattr(self.connection, "pending", int)() else select.select(ends, [], [])[0]
                    for end in ready:
                        data = end.recv(65536)
                        if not data:
                            return
                        ends[end is self.connection].sendall(data)
            except OSError:
                pass


class Server(ThreadingHTTPServer):
    daemon_threads = True
    context = None

    def finish_request(self, request, client_address):
        # TLS is set up in the connection's own thread, so a slow handshake never blocks accept().
        if self.context is not None:
            request.settimeout(30)
            try:
                request = self.context.wrap_socket(request, server_side=True)
            except OSError as error:
                print("TLS handshake from %s failed: %s" % (client_address[0], error), flush=True)
                return
        super().finish_request(request, client_address)


def main():
    root = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--bind", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--cert", help="PEM certificate chain (omit for plain HTTP, e.g. behind a test)")
    parser.add_argument("--key")
    parser.add_argument("--release", default=os.path.join(root, "client", "bin", "Debug", "Quaratra.exe"),
                        help="file published as the installer (manifest size and SHA-256 are computed from it)")
    parser.add_argument("--release-version", default="0.5.28", help="version the manifest announces for that file")
    args = parser.parse_args()
    release.update(file=args.release, version=args.release_version)
    server = Server((args.bind, args.port), Handler)
    if args.cert:
        server.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        server.context.load_cert_chain(args.cert, args.key)
    print("Quaratra stub listening on %s:%d (%s); release %s = %s" % (args.bind, args.port, "https" if args.cert else "http",
          args.release_version, args.release), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
