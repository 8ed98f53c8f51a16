# Starts the program as stubs/run does (Mono, Xvfb, the servers' stand-in) and plays the page's
# part over the WebView2 stand-in's standard input and output.
import json, os, queue, shutil, signal, ssl, subprocess, threading, time, http.client
import pytest

TOP = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PAGE = "https://app.client.example"


class App:
    def __init__(self, run, *args, version=None, display=None):
        self.run, self.lines, self.count = run, queue.Queue(), 0
        # The program runs under a Spanish locale, as on its users' machines: numbers take a decimal comma.
        env = dict(os.environ, VELLELOR_RUN=run, VELLELOR_DATA=os.path.join(run, "catalog.json"), LANG="es_CO.UTF-8")
        env.pop("DISPLAY", None)
        if display:
            env["DISPLAY"] = display
        if version:
            env["VELLELOR_VERSION"] = version
        self.process = subprocess.Popen([os.path.join(TOP, "stubs", "run"), *args], env=env, stdin=subprocess.PIPE,
                                        stdout=subprocess.PIPE, text=True, start_new_session=True)
        threading.Thread(target=self.read, daemon=True).start()
        self.seen = []
        assert self.wait(lambda m: "navigation" in m, 120)["status"] == 200
        self.ready = self.call("ready")

    def read(self):
        for line in self.process.stdout:
            if line.startswith("{"):
                self.lines.put(json.loads(line))

    def wait(self, match, timeout=60):
        for message in self.seen:
            if match(message):
                self.seen.remove(message)
                return message
        end = time.time() + timeout
        while time.time() < end:
            try:
                message = self.lines.get(timeout=max(0.1, end - time.time()))
            except queue.Empty:
                break
            if match(message):
                return message
            self.seen.append(message)
        raise AssertionError("no answer")

    def send(self, line):
        self.process.stdin.write(line + "\n")
        self.process.stdin.flush()

    def ask(self, action, payload=None, timeout=60):
        self.count += 1
        request = str(self.count)
        self.send(json.dumps({"request": request, "action": action, "payload": payload or {}}))
        return self.wait(lambda m: m.get("response") == request, timeout)

    def call(self, action, payload=None, timeout=60):
        answer = self.ask(action, payload, timeout)
        assert answer["ok"], answer.get("error")
        return answer["value"]

    def fails(self, action, payload=None, timeout=60):
        answer = self.ask(action, payload, timeout)
        assert not answer["ok"], answer
        return answer["error"]

    def get(self, url, range=None):
        self.send("GET " + url + (" " + range if range else ""))
        return self.wait(lambda m: m.get("url") == url and "status" in m)

    def event(self, kind, timeout=60):
        return self.wait(lambda m: m.get("type") == kind, timeout)

    def stop_servers(self):
        with open(os.path.join(self.run, "servers.pid")) as f:
            os.kill(int(f.read()), signal.SIGTERM)
        time.sleep(0.5)

    def close(self):
        try:
            self.process.stdin.close()
            self.process.wait(30)
        except Exception:
            os.killpg(self.process.pid, signal.SIGKILL)


def shop(run, host, path, body=None, cookie=None):
    """A request of the test's own to the servers' stand-in, as another device or the payment
    provider would make it."""
    context = ssl.create_default_context(cafile=os.path.join(run, "ca.pem"))
    context.check_hostname = False
    connection = http.client.HTTPSConnection("localhost", 443, context=context)
    headers = {"Host": host, "Content-Type": "application/json"}
    if cookie:
        headers["Cookie"] = cookie
    connection.request("POST" if body is not None else "GET", path, json.dumps(body) if body is not None else None, headers)
    response = connection.getresponse()
    return response.status, json.loads(response.read() or b"null"), response.getheader("Set-Cookie")


def approve(app, body):
    """Orders and pays through the page's api calls; the test itself approves the payment."""
    order = app.call("api", {"route": body.pop("route"), "method": "POST", "body": body})["order"]
    reference = app.call("api", {"route": "compras/crear", "method": "POST", "body": {"order": order}})["reference"]
    assert shop(app.run, "orders.shop.example", "/stub/aprobar", {"reference": reference})[0] == 200
    assert app.call("api", {"route": "compras/verificar", "method": "POST", "body": {"reference": reference}})["state"] == "aprobado"


@pytest.fixture(scope="module")
def run(tmp_path_factory):
    folder = str(tmp_path_factory.mktemp("run"))
    shutil.copy(os.path.join(TOP, "stubs", "catalog.json"), folder)
    return folder


@pytest.fixture(scope="module")
def app(run):
    started = App(run)
    yield started
    started.close()


@pytest.fixture(scope="module")
def member(app):
    """A signed-in account of this module's own."""
    email = "%s@example.com" % os.path.basename(app.run)
    app.call("register", {"name": "Ana", "email": email, "password": "clave-segura"})
    app.account = {"email": email, "password": "clave-segura"}
    return app
