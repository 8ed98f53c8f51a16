# Signing in and out, the api whitelist with its offline copy, the player queue and the session watch.
TRACK, OTHER = "62751f2b73fa1548cc2d", "2ffc8f67ed324be60283"


def test_register_login_recover_and_logout(app):
    state = app.call("register", {"name": "Luis", "email": "luis@example.com", "password": "clave-segura"})
    assert state["signedIn"] and state["name"] == "Luis" and state["history"]["orders"] == []
    assert app.fails("register", {"name": "Luis", "email": "luis@example.com", "password": "clave-segura"})
    assert app.call("login", {"email": "luis@example.com", "password": "clave-segura"})["email"] == "luis@example.com"
    assert app.fails("login", {"email": "luis@example.com", "password": "otra-clave"})
    assert app.call("recover", {"email": "luis@example.com"})["ok"] is True
    app.call("login", {"email": "luis@example.com", "password": "clave-segura"})
    assert app.call("logout") == {"ok": True} and app.call("state")["signedIn"] is False
    assert app.fails("api", {"route": "perfil", "method": "GET"}) == "Inicia sesión."


def test_player_state_is_saved_per_account(member):
    member.call("catalog")
    member.call("playerState", {"ids": [TRACK, "d81d0ee8b75b0ac57208", OTHER], "index": 2, "position": 12.5, "mode": 4, "volume": 30, "muted": True})
    assert member.call("state")["player"] == {"ids": [TRACK, OTHER], "index": 1, "position": 12.5, "mode": 4, "volume": 30, "muted": True}


def test_api_keeps_to_its_routes_and_serves_a_saved_copy_offline(member):
    assert member.call("api", {"route": "musica/favoritos", "method": "POST", "body": {"id": TRACK, "favorite": True}})["ids"] == [TRACK]
    assert member.call("api", {"route": "musica/favoritos", "method": "GET"}) == {"ids": [TRACK]}
    assert member.fails("api", {"route": "admin/empleados", "method": "GET"}) == "Operación no disponible."
    assert member.fails("api", {"route": "entrar", "method": "POST", "body": member.account}) == "Operación no disponible."
    member.stop_servers()
    assert member.call("api", {"route": "musica/favoritos", "method": "GET"}) == {"ids": [TRACK], "_offline": True}
    assert member.fails("api", {"route": "musica/recientes", "method": "GET"})
