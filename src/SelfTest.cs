/*
 * Self-test suite that runs in a fresh temporary folder and covers Rules, EncryptedAudio,
 * LimitedStream, CheckedInput and Session. Check and Reject count every passing assertion. A
 * failing assertion throws out of Run, so the summary with that count is written only when every
 * check passes. The finally block deletes the test folder, but only after confirming the path lies
 * under the temp directory and carries the test prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal static class SelfTest {
    /// <summary>
    /// Shared by Check and Reject and never reset, so calling Run twice in one process adds to the
    /// earlier total.
    /// </summary>
    private static int count;

    private static void Check(bool value, string message) {
        if (!value) {
            throw new Exception("Fallo: " + message);
        }
        count++;
    }

    /// <summary>
    /// Any exception from the action counts as a pass, whatever its type or cause. Returning
    /// normally fails the test.
    /// </summary>
    private static void Reject(Action action, string message) {
        try {
            action();
        } catch {
            count++;
            return;
        }
        throw new Exception("No rechazó: " + message);
    }

    public static void Run(string output) {
        // The "N" GUID format gives 32 hex digits with no dashes, so each run gets its own folder.
        // The finally block looks for this prefix before deleting anything.
        var root = Path.Combine(Path.GetTempPath(), "VelleLorTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            Check(Rules.Trusted(Rules.Media + "/api/musica/archivo/abc"), "host de medios");
            // Each origin must be refused: the wrong scheme, a lookalike suffix host, user-info
            // placed before the host, a different port, and the file and javascript schemes.
            foreach (var origin in new[] {
                "http://shop.example",
                "https://shop.example.evil.test/",
                "https://evil.test@shop.example/",
                "https://shop.example:444/",
                "file:///C:/Windows",
                "javascript:alert(1)"
            }) {
                Check(!Rules.Trusted(origin), "rechazo de origen " + origin);
            }
            Check(Rules.Api("musica/favoritos", "POST"), "favoritos permitido");
            Check(!Rules.Api("admin/empleados", "POST"), "admin bloqueado");
            Check(!Rules.Api("series/pedido", "POST"), "series fuera");
            Check(!Rules.MediaPath("/api/video/../../privado"), "sin escape de rutas");
            Check(!Rules.External("https://evil.test/?url=https://wa.me"), "enlace externo restringido");
            // The sizes used are 80 GiB, 128 GiB and 12 MiB, which must fit. Then 300 MiB with
            // only 1024 bytes must not fit. Passing long.MaxValue twice must return false instead
            // of wrapping around.
            Check(Rules.DownloadFits(85899345920L, 137438953472L, 12582912L), "espacio disponible sin cuota de biblioteca");
            Check(!Rules.DownloadFits(314572800L, 137438953472L, 1024L), "reserva de almacenamiento");
            Check(!Rules.DownloadFits(long.MaxValue, 137438953472L, long.MaxValue), "sin desbordamiento de espacio");
            // With a length of 100, end positions are inclusive. "bytes=-5" gives the last five
            // bytes, 95 to 99. An open end such as "20-" runs to 99. An end past the length, as in
            // 5-999, is clamped to 99.
            foreach (var item in new[] {
                Tuple.Create("bytes=2-8", 2L, 8L), Tuple.Create("bytes=-5", 95L, 99L),
                Tuple.Create("bytes=20-", 20L, 99L), Tuple.Create("bytes=5-999", 5L, 99L)
            }) {
                var range = Rules.Range(item.Item1, 100);
                Check(range.Item1 == item.Item2 && range.Item2 == item.Item3, "rangos HTTP");
            }
            // A start beyond the length, an empty suffix, a reversed pair, several ranges, and a
            // missing unit must each throw.
            foreach (var range in new[] { "bytes=200-", "bytes=-0", "bytes=5-2", "bytes=1-2,3-4", "none" }) {
                Reject(() => Rules.Range(range, 100), "rango inválido");
            }

            var plain = Data.Bytes(210000);
            var key = Data.Bytes(32);
            var encryptedPath = Path.Combine(root, "test.enc");
            EncryptedAudio.Write(encryptedPath, new MemoryStream(plain), key, "cuenta:cancion");
            bool allowed = true;
            // The callback captures the local allowed, so setting it to false later makes the very
            // next Read throw on the open stream.
            using (var audio = new EncryptedAudio(encryptedPath, key, "cuenta:cancion", plain.Length, () => allowed)) {
                // The offsets sit just before and at multiples of 65536, plus one at 209000, where
                // the 1000-byte read ends exactly at 210000.
                foreach (var offset in new[] { 0, 65520, 65536, 131040, 209000 }) {
                    audio.Position = offset;
                    var buffer = new byte[Math.Min(1000, plain.Length - offset)];
                    int read = audio.Read(buffer, 0, buffer.Length);
                    Check(read == buffer.Length && buffer.SequenceEqual(plain.Skip(offset).Take(read)), "lectura cifrada con salto " + offset);
                }
                allowed = false;
                Reject(() => audio.Read(new byte[1], 0, 1), "licencia vencida durante lectura");
            }
            // The same file and key, opened with a different context string, must fail on the
            // first read.
            using (var audio = new EncryptedAudio(encryptedPath, key, "otra-cuenta:cancion", plain.Length, () => true)) {
                Reject(() => audio.Read(new byte[20], 0, 20), "cuenta equivocada");
            }
            var tampered = File.ReadAllBytes(encryptedPath);
            // XOR with 42 changes byte 200 of the file. A 40-byte read from the start must still
            // be rejected.
            tampered[200] ^= 42;
            File.WriteAllBytes(encryptedPath, tampered);
            using (var audio = new EncryptedAudio(encryptedPath, key, "cuenta:cancion", plain.Length, () => true)) {
                Reject(() => audio.Read(new byte[40], 0, 40), "bloque alterado");
            }
            // A 100-byte limit over 210000 bytes must end the stream after exactly 100 bytes.
            using (var limited = new LimitedStream(new MemoryStream(plain), 100, null)) {
                var buffer = new byte[1000];
                Check(limited.Read(buffer, 0, 1000) == 100 && limited.Read(buffer, 0, 1000) == 0, "límite de flujo");
            }
            // A download stops when the check fails, and when the input ends before the expected
            // length, or runs past it.
            Reject(() => new CheckedInput(new MemoryStream(plain), () => false, plain.Length).Read(new byte[10], 0, 10), "descarga cancelada");
            // With expected at 210001, the last zero-byte read leaves total at 210000 and throws.
            // With 209999 on the next line, the read that passes 209999 throws.
            Reject(() => EncryptedAudio.Write(Path.Combine(root, "corta.enc"), new CheckedInput(new MemoryStream(plain), () => true, plain.Length + 1), key, "cuenta:cancion"), "descarga incompleta");
            Reject(() => EncryptedAudio.Write(Path.Combine(root, "larga.enc"), new CheckedInput(new MemoryStream(plain), () => true, plain.Length - 1), key, "cuenta:cancion"), "descarga más larga de lo anunciado");

            var session = new Session(Path.Combine(root, "session"));
            session.State["name"] = "Cuenta de prueba";
            session.State["email"] = "test@example.invalid";
            session.State["account"] = new string('a', 64);
            session.State["active"] = true;
            session.State["serverNow"] = Data.Now;
            session.State["confirmedWall"] = Data.Now;
            // Times are milliseconds, so 90L*86400000L is 90 days and verifyAt is 88 days ahead.
            session.State["expires"] = Data.Now + 90L * 86400000L;
            session.State["verifyAt"] = Data.Now + 88L * 86400000L;
            Check(session.License(), "licencia acumulada tres meses");
            session.Save();
            // A new Session on the same folder must load what Save wrote.
            var restored = new Session(session.Folder);
            Check(restored.Remembered && restored.License(), "cuenta y licencia tras reinicio");
            session.State["expires"] = Data.Now - 5000L;
            Check(!session.License(), "bloqueo al vencer");
            session.State["expires"] = Data.Now + 30L * 86400000L;
            Check(session.License(), "renovación devuelve acceso");
            // lastWall is set 600000 ms, ten minutes, ahead of now, which must block the license.
            // It is then reset so that the revocation check below is not masked by the clock test.
            session.State["lastWall"] = Data.Now + 600000L;
            Check(!session.License(), "reloj retrocedido");
            session.State["lastWall"] = Data.Now;
            session.Revoke();
            Check(!session.License() && session.Revoked, "revocación bloquea");
            session.Logout();
            Check(!session.Remembered, "cierre elimina cuenta recordada");
            // Reads sesion.bin as UTF-8 text and requires that the email address does not appear
            // in it.
            var sessionFile = File.ReadAllBytes(Path.Combine(restored.Folder, "sesion.bin"));
            Check(!Encoding.UTF8.GetString(sessionFile).Contains("test@example.invalid"), "manifiesto no guarda identidad en claro");
            // expired is five days ago. The expected results are: keep at day five, remove at day
            // fifteen, never remove when the first argument is 0, and remove for the late-renewal
            // case.
            var expired = Data.Now - 5L * 24 * 60 * 60 * 1000;
            Check(!Rules.RemoveDownload(Data.Now, expired, 0, expired - 24L * 60 * 60 * 1000), "conservación al quinto día");
            Check(Rules.RemoveDownload(Data.Now, Data.Now - 15L * 24 * 60 * 60 * 1000, 0, 1), "limpieza al día quince");
            Check(!Rules.RemoveDownload(0, 1, 0, 1), "no borrar con reloj no verificado");
            Check(Rules.RemoveDownload(Data.Now, Data.Now + 86400000L, Data.Now - 1000L, Data.Now - 2000L), "renovación tardía limpia claves antiguas");
            var transport = new FixtureTransport();
            var api = new Session(Path.Combine(root, "api"));
            // The original client is disposed before being replaced, so that every request goes to
            // the fixture handler.
            api.Http.Dispose();
            api.Http = new HttpClient(transport);
            api.State["name"] = "Prueba";
            api.State["email"] = "test@example.invalid";
            transport.Json = Data.Json.Serialize(new {
                active = true,
                expires = Data.Now + 90L * 86400000L,
                offline = new { account = new string('b', 64), serverNow = Data.Now, verifyAt = Data.Now + 88L * 86400000L, resetAt = 0 }
            });
            // GetAwaiter().GetResult() blocks on the call and rethrows its original exception
            // rather than an AggregateException, which is what Reject catches.
            api.Api("musica/estado", "GET", null).GetAwaiter().GetResult();
            // Saved so that the inactive reply below, whose expires is null, can be shown to keep
            // the earlier date.
            var expires = Data.Number(api.State, "expires");
            Check(api.License(), "estado del servidor activa licencia");
            transport.Json = Data.Json.Serialize(new {
                active = false,
                expires = (object)null,
                offline = new { account = new string('b', 64), serverNow = Data.Now, verifyAt = Data.Now, resetAt = 0 }
            });
            api.Api("musica/estado", "GET", null).GetAwaiter().GetResult();
            Check(!api.License() && Data.Number(api.State, "expires") == expires, "estado vencido conserva fecha para limpiar");
            transport.Json = Data.Json.Serialize(new { error = "Conexión no disponible" });
            transport.Status = 401;
            // A 401 carrying no code must throw without revoking. The same status with code
            // SESSION_INVALID must throw and revoke.
            Reject(() => api.Api("perfil", "GET", null).GetAwaiter().GetResult(), "401 del proxy");
            Check(!api.Revoked, "un proxy no revoca la cuenta guardada");
            transport.Json = Data.Json.Serialize(new { error = "Sesión sustituida", code = "SESSION_INVALID" });
            transport.Status = 401;
            Reject(() => api.Api("perfil", "GET", null).GetAwaiter().GetResult(), "401 de sesión sustituida");
            Check(api.Revoked && !api.License(), "401 revoca autorización local");

            var aId = new string('a', 20);
            var bId = new string('b', 20);
            var cId = new string('c', 20);
            var catalog = new Dictionary<string, Dictionary<string, object>> {
                { aId, new Dictionary<string, object> { { "section", "musica" }, { "kind", "audio" } } },
                { bId, new Dictionary<string, object> { { "section", "musica" }, { "kind", "audio" } } },
                { cId, new Dictionary<string, object> { { "section", "infantil-audio" }, { "kind", "audio" } } }
            };
            // The player state is sent through JSON serialize and deserialize to check its saved
            // form. The "infantil-audio" item must be dropped, leaving two ids, while position 80,
            // volume 0 and mode 4 stay the same.
            var state = Data.Map(Data.Json.DeserializeObject(Data.Json.Serialize(Rules.Player(new Dictionary<string, object> {
                { "ids", new object[] { aId, cId, bId } }, { "index", 0 }, { "position", 80 }, { "mode", 4 }, { "volume", 0 }
            }, catalog))));
            Check(Data.Array(state["ids"]).Length == 2 && Data.Number(state, "position") == 80, "cola guardada excluye módulo infantil");
            Check(Data.Number(state, "volume") == 0 && Data.Number(state, "mode") == 4, "conserva volumen cero y modo DJ");
            api.Cache(new string('b', 64) + ":player", state);
            var cached = Data.Map(api.Cached(new string('b', 64) + ":player"));
            Check(Data.Array(cached["ids"]).Length == 2, "cola cifrada se recupera tras guardar");
            // The cached entry is stored under account b's prefix, so reading it with account a's
            // prefix must return an empty map.
            Check(Data.Map(api.Cached(new string('a', 64) + ":player")).Count == 0, "cola no se comparte entre cuentas");
            File.WriteAllText(output, "OK · " + count + " comprobaciones: orígenes, permisos, rangos, cifrado, saltos, manipulación, cuenta, licencia, reinicio, revocación y cola.\r\nPrueba con cuenta real y otro PC: pendiente.\r\n", Encoding.UTF8);
        } finally {
            var full = Path.GetFullPath(root);
            // Deletion happens only when the resolved path is under the temp directory and its
            // name has the test prefix. This also runs after a failed check.
            if (full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("VelleLorTest-")) {
                foreach (var file in Directory.GetFiles(full, "*", SearchOption.AllDirectories)) {
                    File.Delete(file);
                }
                // Ordering by descending path length deletes child folders before their parents,
                // since the files are already gone.
                foreach (var folder in Directory.GetDirectories(full, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) {
                    Directory.Delete(folder);
                }
                Directory.Delete(full);
            }
        }
    }
}

/// <summary>
/// Ignores the request and replies with whatever Json and Status hold at that moment. Tests set
/// both fields before each call to script the server's answer.
/// </summary>
internal sealed class FixtureTransport : HttpMessageHandler {
    public string Json = "{}";
    public int Status = 200;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token) {
        var response = new HttpResponseMessage((HttpStatusCode)Status) { Content = new StringContent(Json, Encoding.UTF8, "application/json") };
        return Task.FromResult(response);
    }
}
