# The page's files, ready and state, and the public data with its offline fallbacks.
import json, os
from conftest import PAGE


def test_page_resources_are_served_with_type_and_policy(app):
    page = app.get(PAGE + "/")
    assert page["status"] == 200 and page["headers"]["Content-Type"].startswith("text/html") and page["length"] > 0
    assert "script-src 'self'" in page["headers"]["Content-Security-Policy"]
    assert app.get(PAGE + "/app.js")["headers"]["Content-Type"].startswith("text/javascript")
    assert app.get(PAGE + "/nada.js")["status"] == 404
    app.send("navigate https://shop.example.evil.test/")
    assert app.wait(lambda m: "navigation" in m)["cancelled"] is True


def test_ready_and_state_tell_a_new_user_apart(app):
    assert app.ready["preview"] is False and app.ready["state"]["signedIn"] is False
    assert app.call("state")["downloads"] == []


def test_external_links_go_through_the_whitelist(app):
    assert app.fails("external", {"url": "https://wa.me.evil.test/"}) == "Este enlace no está permitido."
    assert app.ask("external", {"url": "https://wa.me/573000000000"}).get("error") != "Este enlace no está permitido."


def test_catalog_marks_new_items_and_highlights_them(app):
    first = app.call("catalog")
    assert first["current"] is True and len(first["tracks"]) == 7
    titles = [item.get("title") for item in app.call("highlights")["items"]]
    assert "Estreno en alquiler" in titles and "Canción nueva" not in titles
    path = os.path.join(app.run, "catalog.json")
    with open(path) as f:
        data = json.load(f)
    data["catalogo"]["items"].append({"id": "a" * 20, "section": "musica", "kind": "audio", "title": "Canción nueva", "artist": "X", "seconds": 5})
    with open(path, "w") as f:
        json.dump(data, f)
    assert len(app.call("catalog")["tracks"]) == 8
    assert "Canción nueva" in [item.get("title") for item in app.call("highlights")["items"]]


def test_catalog_movies_and_highlights_fall_back_to_the_saved_copy(app):
    movies = app.call("movies")
    assert [movie["code"] for movie in movies] == ["1001", "1002"]
    app.stop_servers()
    catalog = app.call("catalog")
    assert catalog["current"] is False and len(catalog["tracks"]) == 8
    assert app.call("movies") == movies
    assert "Canción nueva" in [item.get("title") for item in app.call("highlights")["items"]]
