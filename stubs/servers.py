#!/usr/bin/env python3
"""Stand-in for the shop's three HTTPS origins (Rules.Public, Rules.Customer, Rules.Media), used only
to run and test the VelleLor client on this machine. Billing and the sign-in mail are stand-ins, not
rebuilt: a payment stays unpaid until a test calls the stub's own POST /stub/aprobar {reference} on
the customer host, and clave/solicitar sends nothing. Media are silent WAV placeholders. Catalogue,
films, news and rates come from catalog.json beside this file (or --data), read on each request; accounts,
sessions and orders live in the --state JSON file.

Usage: servers.py --state FILE --cert CERT.pem --key KEY.pem --version X.Y.Z [--data FILE]
It listens on localhost:443.
"""
import argparse, hashlib, hmac, json, os, re, secrets, ssl, struct, sys, threading, time, traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

CATALOG = os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json")
PUBLIC, CUSTOMER, MEDIA = "shop.example", "orders.shop.example", "media.shop.example"
DAY = 86400000
LOCK = threading.Lock()
STATE, ARGS = {}, None


class Fail(Exception):
    def __init__(self, status, error, code=None, headers=()):
        self.status, self.body, self.headers = status, {"error": error}, list(headers)
        if code: self.body["code"] = code


def now(): return int(time.time() * 1000)
def js(value, status=200, headers=()): return status, json.dumps(value, ensure_ascii=False).encode(), "application/json; charset=utf-8", list(headers)
def text(body, key): v = body.get(key); return v.strip() if isinstance(v, str) else ""
def cookie(name, value): return ("Set-Cookie", name + "=" + value + "; Secure; HttpOnly; Path=/")


def load():
    global STATE
    try:
        with open(ARGS.state, encoding="utf-8") as f: STATE = json.load(f)
    except FileNotFoundError: STATE = {}
    for key in ("accounts", "emails", "sessions", "orders", "references", "tokens", "media"): STATE.setdefault(key, {})


def save():
    with open(ARGS.state + ".tmp", "w", encoding="utf-8") as f: json.dump(STATE, f)
    os.replace(ARGS.state + ".tmp", ARGS.state)


def catalog():
    with open(ARGS.data, encoding="utf-8") as f: return json.load(f)
def tracks(d): return {i["id"]: i for i in d["catalogo"]["items"]}
def films(d): return {str(f["code"]): f for f in d["peliculas"]}


def wav(seconds):
    n = max(1, min(int(seconds), 600)) * 8000
    return b"RIFF" + struct.pack("<I", 36 + n) + b"WAVEfmt " + struct.pack("<IHHIIHH", 16, 1, 1, 8000, 8000, 1, 8) + b"data" + struct.pack("<I", n) + b"\x80" * n


def installer(): return b"placeholder installer " + ARGS.version.encode()


def public(method, path, d):
    exe = "/windows/prilabex-" + ARGS.version + "-x64.exe"
    if method == "GET":
        if path == "/musica/catalogo.json": return js(d["catalogo"])
        if path == "/catalogo-publico.json": return js(d["peliculas"])
        if path == "/api/novedades": return js(d["novedades"])
        if path == "/windows/version.json": return js({"version": ARGS.version, "url": "https://" + PUBLIC + exe, "sha256": hashlib.sha256(installer()).hexdigest()})
        if path == exe: return 200, installer(), "application/octet-stream", []
    raise Fail(404, "No encontrado.")


def password_hash(password, salt): return hashlib.pbkdf2_hmac("sha256", password.encode(), bytes.fromhex(salt), 100000).hex()


def sign_in(acc):
    STATE["sessions"].pop(acc.get("session"), None)
    sid = secrets.token_hex(32)
    STATE["sessions"][sid], acc["session"] = acc["id"], sid
    return js({"ok": True}, headers=[cookie("sesion", sid)])


def approve(order):
    if order["state"] == "aprobado": return
    order["state"], acc, t = "aprobado", STATE["accounts"][order["account"]], now()
    if order["kind"] == "musica":
        expires = acc["expires"]
        if expires is not None and expires < t: acc["resetAt"] = t
        acc["expires"] = max(t, expires or 0) + order["days"] * DAY
    else:
        for code in order["codes"]: acc["rentals"][code] = max(acc["rentals"].get(code, 0), t + order["days"] * DAY)


def new_order(acc, fields, amount, days):
    oid = secrets.token_hex(8)
    STATE["orders"][oid] = dict(fields, id=oid, account=acc["id"], amount=amount, days=days, state="pendiente", created=now())
    return js({"order": oid})


def own(acc, oid, missing):
    order = STATE["orders"].get(oid)
    if not order or order["account"] != acc["id"]: raise Fail(404, missing)
    return order


def grant(kind, key):
    token = secrets.token_hex(32)
    STATE["tokens"][token] = kind + "/" + key
    return js({"url": "https://" + MEDIA + "/#token=" + token})


GETS = "perfil historial musica/estado musica/favoritos musica/listas musica/recientes musica/recomendaciones compras/tarifas"
POSTS = "registro entrar clave/solicitar salir musica/favoritos musica/listas musica/escuchado musica/pedido pedido compras/crear " \
    "compras/verificar musica/enlace reproduccion/enlace"
ROUTES = {("GET", r) for r in GETS.split()} | {("POST", r) for r in POSTS.split()}


def customer(h, method, path, query, body, d):
    if method == "POST" and path == "/stub/aprobar":
        ref = text(body, "reference")
        if ref not in STATE["references"]: raise Fail(404, "Referencia desconocida.")
        approve(STATE["orders"][STATE["references"][ref]])
        return js({"reference": ref, "state": "aprobado"})
    route = path[5:] if path.startswith("/api/") else ""
    if (method, route) not in ROUTES: raise Fail(404, "No encontrado.")
    email, t = text(body, "email").lower(), now()
    if route == "registro":
        name, password = text(body, "name"), body.get("password")
        if not name or "@" not in email or not isinstance(password, str) or len(password) < 8: raise Fail(400, "Escribe tu nombre, un correo válido y una contraseña de 8 caracteres o más.")
        if email in STATE["emails"]: raise Fail(409, "Ya existe una cuenta con ese correo.")
        aid, salt = secrets.token_hex(16), secrets.token_hex(16)
        acc = STATE["accounts"][aid] = {"id": aid, "name": name, "email": email, "salt": salt, "hash": password_hash(password, salt), "expires": None, "resetAt": 0,
                                        "favorites": [], "lists": [], "listened": [], "rentals": {}}
        STATE["emails"][email] = aid
        return sign_in(acc)
    if route == "entrar":
        acc, password = STATE["accounts"].get(STATE["emails"].get(email)), body.get("password")
        if not acc or not isinstance(password, str) or not hmac.compare_digest(password_hash(password, acc["salt"]), acc["hash"]): raise Fail(401, "Correo o contraseña incorrectos.")
        return sign_in(acc)
    if route == "clave/solicitar":
        if not email: raise Fail(400, "Escribe tu correo.")
        return js({"ok": True, "message": "Si el correo tiene una cuenta, te enviaremos las instrucciones para cambiar la contraseña."})
    if route == "salir":
        aid = STATE["sessions"].pop(h.cookies().get("sesion"), None)
        if aid: STATE["accounts"][aid]["session"] = None
        return js({"ok": True}, headers=[("Set-Cookie", "sesion=; Secure; HttpOnly; Path=/; Max-Age=0")])
    acc = STATE["accounts"].get(STATE["sessions"].get(h.cookies().get("sesion")))
    if not acc: raise Fail(401, "Tu sesión terminó o la cuenta se abrió en otro dispositivo.", "SESSION_INVALID")
    items, movies, rates, tid = tracks(d), films(d), d["tarifas"], text(body, "id")
    if route == "perfil": return js({"name": acc["name"], "email": acc["email"]})
    if route == "historial":
        orders = sorted((o for o in STATE["orders"].values() if o["account"] == acc["id"]), key=lambda o: -o["created"])
        return js({"profile": {"name": acc["name"], "email": acc["email"]},
                   "orders": [dict({"id": o["id"], "kind": o["kind"], "amount": o["amount"], "state": o["state"]}, **({"plan": o["plan"]} if o["kind"] == "musica" else {"codes": o["codes"]})) for o in orders],
                   "rentals": [{"code": c, "title": movies.get(c, {}).get("title", ""), "until": u} for c, u in acc["rentals"].items() if u > t]})
    if route == "musica/estado":
        expires, active = acc["expires"], acc["expires"] is not None and acc["expires"] > t
        return js({"active": active, "expires": expires, "offline": {"account": hashlib.sha256(acc["id"].encode()).hexdigest(), "serverNow": t,
                   "verifyAt": min(expires, t + DAY) if active else t + DAY, "resetAt": acc["resetAt"]}})
    if route == "compras/tarifas": return js(rates)
    if route in ("musica/favoritos", "musica/escuchado", "musica/enlace") and method == "POST" and tid not in items: raise Fail(404, "Canción no encontrada.")
    if route == "musica/favoritos":
        if method == "POST":
            if tid in acc["favorites"]: acc["favorites"].remove(tid)
            if body.get("favorite") is True: acc["favorites"].append(tid)
        return js({"ids": acc["favorites"]})
    if route == "musica/listas":
        if method == "POST":
            name, ids = text(body, "name")[:80], body.get("ids")
            if not name or not isinstance(ids, list): raise Fail(400, "Escribe un nombre y elige canciones.")
            acc["lists"] = [x for x in acc["lists"] if x["name"] != name] + [{"name": name, "ids": list(dict.fromkeys(i for i in ids if isinstance(i, str) and i in items))[:2000]}]
        return js({"lists": acc["lists"]})
    if route == "musica/escuchado":
        acc["listened"] = ([tid] + [i for i in acc["listened"] if i != tid])[:200]
        return js({"ok": True})
    if route == "musica/recientes": return js({"ids": acc["listened"]})
    if route == "musica/recomendaciones":
        module = (query.get("modulo") or [""])[0]
        if module not in ("musica", "infantil"): raise Fail(400, "Módulo desconocido.")
        ids = [i for i, x in items.items() if x["section"].startswith(module)]
        return js({"ids": sorted(ids, key=lambda i: i in acc["listened"])})
    if route == "musica/pedido":
        plan = next((p for p in rates["plans"] if p["id"] == body.get("plan")), None)
        if not plan: raise Fail(400, "Plan desconocido.")
        return new_order(acc, {"kind": "musica", "plan": plan["id"]}, plan["price"], plan["days"])
    if route == "pedido":
        codes = body.get("codes")
        if not isinstance(codes, list) or not codes or any(str(c) not in movies for c in codes): raise Fail(400, "Elige películas del catálogo.")
        codes = list(dict.fromkeys(str(c) for c in codes))
        return new_order(acc, {"kind": "alquiler", "codes": codes}, rates["rental"]["price"] * len(codes), rates["rental"]["days"])
    if route == "compras/crear":
        order = own(acc, text(body, "order"), "Pedido no encontrado.")
        if not order.get("reference"):
            order["reference"] = "VL" + secrets.token_hex(6).upper()
            STATE["references"][order["reference"]] = order["id"]
        ref = order["reference"]
        return js({"reference": ref, "amount": order["amount"], "checkout": "https://checkout.wompi.co/p/?reference=" + ref, "whatsapp": "https://wa.me/573000000000?text=" + ref})
    if route == "compras/verificar":
        return js({"state": own(acc, STATE["references"].get(text(body, "reference")), "Referencia desconocida.")["state"]})
    if route == "musica/enlace":
        if not (acc["expires"] or 0) > t: raise Fail(403, "Necesitas un plan de Música activo.")
        return grant("music", tid)
    code = str(body.get("code", ""))
    if code not in movies: raise Fail(404, "Película no encontrada.")
    if acc["rentals"].get(code, 0) <= t: raise Fail(403, "Necesitas alquilar esta película para verla.")
    return grant("film", code)


MEDIA_ROUTES = [("POST", r"/api/musica/preparar/([a-f0-9]{20})"), ("GET", r"/api/musica/archivo/([a-f0-9]{20})"),
                ("POST", r"/api/preparar-video/(\d{1,8})/(\d{1,4})"), ("GET", r"/api/video/(\d{1,8})/(\d{1,4})"),
                ("POST", r"/api/preparar-subtitulo/(\d{1,8})/(\d{1,4})/(\d{1,3})"), ("GET", r"/api/subtitulo/(\d{1,8})/(\d{1,4})/(\d{1,3})"),
                ("GET", r"/api/reproducciones/(\d{1,8})"), ("GET", r"/api/pistas/(\d{1,8})/(\d{1,4})")]


def media(h, method, path, body, d):
    mid = h.cookies().get("medios")
    session = STATE["media"].get(mid)  # {grants: ["music/ID" | "film/CODE"], prepared: {key: ready}}
    if method == "POST" and path in ("/api/musica/entrar", "/api/reproduccion/entrar"):
        kind, token = "music/" if "/musica/" in path else "film/", text(body, "token")
        if not STATE["tokens"].get(token, "").startswith(kind): raise Fail(403, "El enlace ya se usó o no es válido.")
        item = STATE["tokens"].pop(token)
        if not session: mid, session = secrets.token_hex(32), {"grants": [], "prepared": {}}
        STATE["media"][mid] = session
        if item not in session["grants"]: session["grants"].append(item)
        return js({"ok": True}, headers=[cookie("medios", mid)])
    match = next(((m, p) for m, p in MEDIA_ROUTES if m == method and re.fullmatch(p, path)), None)
    if not match: raise Fail(404, "No encontrado.")
    parts = re.fullmatch(match[1], path).groups()
    music = len(parts[0]) == 20
    item = tracks(d).get(parts[0]) if music else films(d).get(parts[0])
    if not item or any(p != "1" for p in parts[1:]): raise Fail(404, "Contenido no encontrado.")
    if not session or ("music/" if music else "film/") + parts[0] not in session["grants"]: raise Fail(403, "No tienes acceso a este contenido.")
    code, title = parts[0], item["title"]
    if path.startswith("/api/reproducciones/"):
        return js({"code": code, "title": title, "files": [{"path": "/api/video/%s/1" % code, "prepare": "/api/preparar-video/%s/1" % code, "tracks": "/api/pistas/%s/1" % code}]})
    if path.startswith("/api/pistas/"):
        return js({"audio": [{"index": 1, "label": "Español"}], "subtitles": [{"label": "Español", "path": "/api/subtitulo/%s/1/1" % code, "prepare": "/api/preparar-subtitulo/%s/1/1" % code}]})
    key = re.sub(r"^/api/(musica/\w+/|preparar-)?", "", path)  # the same for a file and its preparation
    if method == "POST":
        ready = key in session["prepared"]
        session["prepared"][key] = ready
        return js({"state": "ready" if ready else "preparando"})
    if not session["prepared"].get(key): raise Fail(409, "El archivo todavía se está preparando.")
    if path.startswith("/api/subtitulo/"): return 200, ("WEBVTT\n\n00:00:00.000 --> 00:00:05.000\n%s\n" % title).encode(), "text/vtt; charset=utf-8", []
    return ranged(h.headers.get("Range"), wav(item["seconds"] if music else 30))


def ranged(header, data):
    size, match = len(data), re.fullmatch(r"bytes=(\d*)-(\d*)", (header or "").strip())
    headers = [("Accept-Ranges", "bytes")]
    if not match or match.groups() == ("", ""): return 200, data, "audio/wav", headers
    first, last = match.groups()
    if first == "": start, end, bad = max(0, size - int(last)), size - 1, int(last) == 0
    else: start = int(first); end = min(size - 1, int(last)) if last else size - 1; bad = start >= size or end < start
    if bad: raise Fail(416, "Rango fuera del archivo.", headers=headers + [("Content-Range", "bytes */%d" % size)])
    return 206, data[start:end + 1], "audio/wav", headers + [("Content-Range", "bytes %d-%d/%d" % (start, end, size))]


class Handler(BaseHTTPRequestHandler):
    protocol_version, timeout = "HTTP/1.1", 60

    def log_message(self, *args): pass

    def setup(self):
        self.request.settimeout(self.timeout)
        self.request.do_handshake()
        super().setup()

    def cookies(self):
        pairs = (p.strip().partition("=") for p in self.headers.get("Cookie", "").split(";"))
        return {k: v for k, _, v in pairs if k}

    def do_GET(self):
        url, host = urlsplit(self.path), re.sub(r":\d+$", "", self.headers.get("Host", "")).lower()
        try:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length > 0 else b""
            try: body = json.loads(raw) if raw.strip() else {}
            except ValueError: body = None
            if not isinstance(body, dict): raise Fail(400, "Solicitud inválida.")
            d = catalog()
            with LOCK:
                if host == PUBLIC: reply = public(self.command, url.path, d)
                elif host == CUSTOMER: reply = customer(self, self.command, url.path, parse_qs(url.query), body, d)
                elif host == MEDIA: reply = media(self, self.command, url.path, body, d)
                else: raise Fail(404, "Sitio desconocido.")
                if self.command == "POST": save()
        except Fail as failure: reply = js(failure.body, failure.status, failure.headers)
        except Exception:
            traceback.print_exc(file=sys.stderr)
            reply = js({"error": "Error interno del servidor."}, 500)
        status, data, kind, headers = reply
        self.send_response(status)
        for name, value in [("Content-Type", kind), ("Content-Length", str(len(data))), ("Cache-Control", "no-store")] + headers: self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    do_POST = do_GET


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Stand-in for the shop's servers, for local tests only.")
    for name in ("--state", "--cert", "--key", "--version"): parser.add_argument(name, required=True)
    parser.add_argument("--data", default=CATALOG)
    ARGS = parser.parse_args()
    load()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(ARGS.cert, ARGS.key)
    server = ThreadingHTTPServer(("localhost", 443), Handler)
    server.daemon_threads = True
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.serve_forever()


if __name__ == "__main__":
    main()
