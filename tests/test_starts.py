# Starts of their own: the update check against the version the servers' stand-in announces, the
# design view, and the receipt's file dialog driven on a display of the test's own.
import base64, os, struct, subprocess, zlib
from conftest import App


def check(run, version):
    app = App(run, version=version)
    try:
        return app.ask("update", {"install": False})
    finally:
        app.close()


def test_update_is_offered_only_when_newer_and_valid(run):
    assert check(run, None)["value"] == {"available": False}
    assert check(run, "1.2.0")["value"] == {"available": True}
    assert check(run, "1.2")["error"] == "La actualización no es válida."


def test_preview_opens_the_design_view_with_no_account(run):
    app = App(run, "--preview")
    try:
        assert app.ready == {"preview": True, "state": {"name": "Vista de diseño", "signedIn": False}}
        assert app.fails("login", {"email": "a@example.com", "password": "clave-segura"}) == "Esta vista no inicia sesión en una cuenta real."
    finally:
        app.close()


def png(path, width, height):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + b"\xc8\x1e\x1e" * width for _ in range(height))
    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def test_receipt_is_chosen_scaled_and_shared(run):
    display = ":%d" % (200 + os.getpid() % 100)
    screen = subprocess.Popen(["Xvfb", display, "-screen", "0", "1400x1000x24"], stderr=subprocess.DEVNULL)
    env = dict(os.environ, DISPLAY=display)
    image = os.path.join(run, "recibo.png")
    png(image, 2400, 10)
    app = App(run, display=display)
    try:
        assert app.fails("shareReceipt", {"url": "https://wa.me/573000000000?text=R1"}) == "Selecciona primero un comprobante."
        app.send('{"request": "90", "action": "receipt"}')
        subprocess.run(["xdotool", "search", "--sync", "--name", "^Open$"], env=env, timeout=60, capture_output=True)
        subprocess.run(["xdotool", "type", image], env=env)
        subprocess.run(["xdotool", "key", "Return"], env=env)
        receipt = app.wait(lambda m: m.get("response") == "90")["value"]
        assert receipt["name"] == "recibo.png"
        assert struct.unpack(">II", base64.b64decode(receipt["dataUrl"].split(",")[1])[16:24]) == (1200, 5)
        shared = app.ask("shareReceipt", {"url": "https://wa.me/573000000000?text=R1"})
        assert shared.get("error") != "Selecciona primero un comprobante."
        assert app.fails("shareReceipt", {"url": "https://checkout.wompi.co/p/"}) != shared.get("error")
    finally:
        app.close()
        screen.terminate()
