# A rented film: grant, preparation, its file, audio tracks and subtitles.
from conftest import approve


def test_rented_film_plays_with_tracks_and_subtitles(member):
    assert member.fails("movie", {"code": "1001"})
    approve(member, {"route": "pedido", "codes": ["1001"]})
    rentals = member.call("api", {"route": "historial", "method": "GET"})["rentals"]
    assert [rental["code"] for rental in rentals] == ["1001"]
    film = member.call("movie", {"code": "1001"}, timeout=90)["files"][0]
    video = member.call("movieFile", {"path": film["path"], "prepare": film["prepare"]}, timeout=90)
    assert member.get(video["url"], "bytes=0-99")["status"] == 206
    subtitle = member.call("tracks", {"path": film["tracks"]})["subtitles"][0]
    text = member.call("subtitle", {"path": subtitle["path"], "prepare": subtitle["prepare"]}, timeout=90)
    answer = member.get(text["url"])
    assert answer["status"] == 200 and answer["headers"]["Content-Type"].startswith("text/vtt")
    assert member.fails("movieFile", {"path": "/api/pistas/1001/1", "prepare": ""}) == "Archivo no disponible."
