# The session watch: a sign-in elsewhere revokes the session, a bare 401 of something in between
# does not.
import http.server, os, ssl, threading, time
from conftest import shop


def test_a_sign_in_elsewhere_revokes_the_session(member):
    status, _, _ = shop(member.run, "orders.shop.example", "/api/entrar", member.account)
    assert status == 200
    assert "otro dispositivo" in member.event("revoked", 30)["message"]
    assert member.call("state")["signedIn"] is False


class Proxy(http.server.BaseHTTPRequestHandler):
    asked = 0

    def do_GET(self):
        Proxy.asked += 1
        self.send_response(401)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(b'{"error": "Acceso no autorizado"}')

    def log_message(self, *args):
        pass


def test_a_401_without_session_invalid_keeps_the_account(member):
    member.call("login", member.account)
    member.stop_servers()
    proxy = http.server.ThreadingHTTPServer(("localhost", 443), Proxy)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(member.run, "server.pem"), os.path.join(member.run, "server.key"))
    proxy.socket = context.wrap_socket(proxy.socket, server_side=True)
    threading.Thread(target=proxy.serve_forever, daemon=True).start()
    try:
        member.event("license", 30)
        time.sleep(6)
        assert member.call("state")["signedIn"] is True
        assert Proxy.asked > 0 and not any(m.get("type") == "revoked" for m in member.seen)
    finally:
        proxy.shutdown()
        proxy.server_close()
