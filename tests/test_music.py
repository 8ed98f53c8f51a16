# Playing and downloading music behind the plan check, the offline copy and its byte ranges.
import json
from conftest import approve

TRACK = "62751f2b73fa1548cc2d"


def test_play_and_download_stop_without_a_paid_plan(member):
    member.call("catalog")
    assert member.fails("play", {"id": TRACK}) == "Necesitas un plan de Música activo."
    assert member.fails("download", {"id": TRACK}) == "Necesitas un plan de Música activo."
    assert member.fails("download", {"id": "ed46cc3b5091ee7720fa"}) == "Solo se descargan canciones."


def test_play_streams_the_track_with_ranges(member):
    approve(member, {"route": "musica/pedido", "plan": "mensual"})
    played = member.call("play", {"id": TRACK})
    assert played["offline"] is False and played["kind"] == "audio"
    whole = member.get(played["url"])
    assert whole["status"] == 200 and whole["length"] == 44 + 20 * 8000
    part = member.get(played["url"], "bytes=100-199")
    assert part["status"] == 206 and part["length"] == 100 and part["headers"]["Content-Range"] == "bytes 100-199/160044"
    member.stream = whole["sha256"]


def test_download_reports_progress_and_plays_offline(member):
    member.send(json.dumps({"request": "90", "action": "download", "payload": {"id": TRACK}}))
    assert member.fails("download", {"id": TRACK}) == "Espera a que termine la descarga actual."
    assert member.wait(lambda m: m.get("response") == "90")["value"] == {"id": TRACK}
    assert member.event("downloaded")["id"] == TRACK
    assert [m["percent"] for m in member.seen if m.get("type") == "downloadProgress"][-1] == 100
    assert member.call("state")["downloads"] == [TRACK]
    played = member.call("play", {"id": TRACK})
    assert played["offline"] is True
    copy = member.get(played["url"])
    assert copy["status"] == 200 and copy["sha256"] == member.stream
    part = member.get(played["url"], "bytes=160000-")
    assert part["status"] == 206 and part["length"] == 44 and part["headers"]["Content-Range"] == "bytes 160000-160043/160044"
    past = member.get(played["url"], "bytes=160044-")
    assert past["status"] == 416 and past["headers"]["Content-Range"] == "bytes */160044"


def test_remove_download_goes_back_to_streaming(member):
    assert member.call("removeDownload", {"id": TRACK}) == {"ok": True}
    assert member.call("state")["downloads"] == []
    assert member.call("play", {"id": TRACK})["offline"] is False
