/*
 * Starts a Windows Forms client, or with "--self-test <path>" runs a self-test and reports the
 * result through the exit code and that file. Rules holds stateless checks: allow-lists for
 * origins, hosts and API routes, plus pure helpers for disk budgets, download expiry, player-state
 * cleanup and HTTP Range parsing. Data wraps JSON, SHA-256, random bytes and DPAPI-protected files
 * for the current user. Session loads its protected state and cookies from one folder and sends
 * requests through a shared HttpClient. It saves state after each successful response and uses
 * Epoch to drop replies that arrive after a revoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Opts the process into DPI awareness; Main wraps the call in a try, so a failed call is
    /// ignored.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [STAThread]
    private static void Main(string[] args)
    {
        // Set before any request is made, so every connection this process opens through
        // ServicePointManager negotiates TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try { SetProcessDPIAware(); } catch { }
        // Self-test mode needs exactly two arguments. A successful run exits with 0; on failure
        // the exception text is written to the given path and the exit code is 1.
        if (args.Length == 2 && args[0] == "--self-test") { try { SelfTest.Run(args[1]); Environment.Exit(0); } catch (Exception exception) { File.WriteAllText(args[1], exception.ToString()); Environment.Exit(1); } return; }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        bool preview = args.Contains("--preview");
        bool created;
        // The mutex is per user in the session-local namespace, and the "-preview" suffix lets a
        // preview instance run next to a normal one; created is false when that name is already
        // held.
        using (new Mutex(true, @"Local\PrilaBex-" + Environment.UserName + (preview ? "-preview" : ""), out created))
        {
            if (!created) { MessageBox.Show("VelleLor ya está abierto. Puedes encontrarlo en la barra de tareas o junto al reloj.", "VelleLor"); return; }
            Application.Run(new ClientWindow(preview));
        }
    }
}

internal static class Rules
{
    public const string Local = "https://app.client.example";
    public const string Public = "https://shop.example";
    public const string Customer = "https://orders.shop.example";
    public const string Media = "https://media.shop.example";
    public static bool Match(string value, string pattern) { return Regex.IsMatch(value ?? "", pattern); }
    public static bool Trusted(string value)
    {
        Uri u;
        if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || u.UserInfo != "") return false;
        return new[] { Local, Public, Customer, Media }.Any(delegate(string x) { return u.GetLeftPart(UriPartial.Authority) == x; });
    }
    public static bool External(string value)
    {
        Uri u;
        // Only the host is compared against the list, so any path or query on an allowed https
        // host passes as long as the port is the default.
        if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || u.UserInfo != "" || !u.IsDefaultPort) return false;
        string[] allowed = { "checkout.wompi.co", "www.exchangerate-api.com", "wa.me", "api.whatsapp.com", "www.microsoft.com", "developer.microsoft.com", "go.microsoft.com", "shop.example", "orders.shop.example" };
        return allowed.Contains(u.Host);
    }
    /// <summary>
    /// Routes are compared verbatim, query string included, so only the two listed recommendation
    /// queries pass for GET and any other parameter order is rejected.
    /// </summary>
    public static bool Api(string route, string method)
    {
        if (!new[] { "GET", "POST" }.Contains(method)) return false;
        string[] reads = { "compras/tarifas", "historial", "perfil", "musica/estado", "musica/favoritos", "musica/listas", "musica/recientes", "musica/recomendaciones?modulo=musica", "musica/recomendaciones?modulo=infantil" };
        // "musica/favoritos" and "musica/listas" appear in both lists, so they are allowed for
        // reading and writing.
        string[] posts = { "compras/crear", "compras/verificar", "entrar", "registro", "clave/solicitar", "salir", "pedido", "musica/pedido", "musica/favoritos", "musica/listas", "musica/escuchado" };
        return (method == "GET" ? reads : posts).Contains(route);
    }
    public static bool MediaPath(string route)
    {
        // The match is anchored at both ends. For example, "/api/video/123/4/e12?calidad=ligera"
        // passes, while music file paths need exactly 20 lowercase hex characters.
        return Match(route, @"^/api/(?:musica/(?:archivo|preparar)/[a-f0-9]{20}|(?:video|reproducciones|preparar-video|pistas|preparar-subtitulo|subtitulo)/\d{1,8}(?:/\d{1,4})?(?:/[ex]?\d{1,3})?)(?:\?(?:compatible=1|calidad=(?:original|ligera)))?$");
    }
    public static bool DownloadFits(long free, long total, long bytes)
    {
        if (bytes <= 0 || free < 0 || total <= 0) return false;
        // Reserve is 2% of total, clamped to the range 256 MiB to 1 GiB. A 100 GiB disk gives 2
        // GiB, clamped to 1 GiB; a 10 GiB disk gives about 205 MiB, raised to 256 MiB.
        long reserve = Math.Max(256L * 1024 * 1024, Math.Min(1024L * 1024 * 1024, total / 50));
        long budget = free - reserve;
        // Overhead is 1% of the download plus 1 MiB, and it must still fit after the download
        // itself. With 5 GiB free on a 100 GiB disk the budget is 4 GiB, and a 1 GiB file needs
        // about 11 MiB more, so it fits.
        long overhead = bytes / 100 + 1024 * 1024;
        return budget > 0 && bytes <= budget && overhead <= budget - bytes;
    }
    public static bool RemoveDownload(long now, double expires, double reset, double created)
    {
        // All values are Unix milliseconds; 15 days is 1,296,000,000 ms. A non-positive now or
        // expires always keeps the download, and a download created before the reset time is
        // removed regardless of expiry.
        return now > 0 && expires > 0 && (now >= expires + 15.0 * 86400000 || created < reset);
    }
    public static object Player(Dictionary<string, object> input, Dictionary<string, Dictionary<string, object>> catalog)
    {
        // At most the first 2000 ids are kept, each converted to text.
        string[] ids = Data.Array(input.TryGetValue("ids", out object raw) ? raw : null).Select(x => Convert.ToString(x)).Take(2000).ToArray();
        int selected = (int)Data.Number(input, "index");
        // If the selection is out of range or unknown, an empty default state with volume 80 is
        // returned instead.
        if (selected < 0 || selected >= ids.Length || !catalog.ContainsKey(ids[selected])) return new { ids = new string[0], index = -1, position = 0, mode = 0, volume = 80, muted = false };
        string section = Data.Text(catalog[ids[selected]], "section"), kind = Data.Text(catalog[ids[selected]], "kind");
        // The queue keeps only 20-hex ids found in the catalog with the same section and kind as
        // the selected item, so index is recomputed against it; if the selected id itself fails
        // the hex pattern, the index becomes -1.
        string[] queue = ids.Where(id => Match(id, "^[a-f0-9]{20}$") && catalog.ContainsKey(id) && Data.Text(catalog[id], "section") == section && Data.Text(catalog[id], "kind") == kind).ToArray();
        double position = Data.Number(input, "position");
        if (double.IsInfinity(position) || double.IsNaN(position)) position = 0;
        // Position is clamped to 0..43200, mode to 0..4 and volume to 0..100; muted is true only
        // when the stored value is an actual boolean true.
        return new { ids = queue, index = Array.IndexOf(queue, ids[selected]), position = Math.Max(0, Math.Min(43200, position)), mode = Math.Max(0, Math.Min(4, (int)Data.Number(input, "mode"))), volume = Math.Max(0, Math.Min(100, (int)Data.Number(input, "volume"))), muted = input.ContainsKey("muted") && input["muted"] is bool && (bool)input["muted"] };
    }
    /// <summary>
    /// Parses a single "bytes=start-end" header into inclusive offsets. For size 1000: empty gives
    /// 0..999, "bytes=-200" gives 800..999, "bytes=100-5000" gives 100..999, and "bytes=1000-"
    /// throws.
    /// </summary>
    public static Tuple<long, long> Range(string value, long size)
    {
        if (size <= 0) throw new ArgumentException("Archivo vacío");
        if (string.IsNullOrEmpty(value)) return Tuple.Create(0L, size - 1);
        var match = Regex.Match(value, @"^bytes=(\d*)-(\d*)$");
        if (!match.Success || (match.Groups[1].Value == "" && match.Groups[2].Value == "")) throw new ArgumentException("Rango inválido");
        long start, end;
        if (match.Groups[1].Value == "") { if (!long.TryParse(match.Groups[2].Value, out end) || end <= 0) throw new ArgumentException(); start = Math.Max(0, size - end); end = size - 1; }
        else { if (!long.TryParse(match.Groups[1].Value, out start)) throw new ArgumentException(); end = size - 1; if (match.Groups[2].Value != "" && !long.TryParse(match.Groups[2].Value, out end)) throw new ArgumentException(); end = Math.Min(size - 1, end); }
        if (start < 0 || start >= size || end < start) throw new ArgumentException("Rango fuera del archivo");
        return Tuple.Create(start, end);
    }
}

internal static class Data
{
    /// <summary>
    /// Shared serializer that accepts up to 32 MiB of JSON and nesting 100 levels deep.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 100 };
    /// <summary>
    /// Map and Array fall back to empty containers, so callers can chain lookups without null
    /// checks.
    /// </summary>
    public static Dictionary<string, object> Map(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    public static string Text(Dictionary<string, object> v, string key) { object x; return v.TryGetValue(key, out x) && x != null ? Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture) : ""; }
    /// <summary>
    /// Anything missing or unparsable becomes 0, and callers treat 0 as "absent".
    /// </summary>
    public static double Number(Dictionary<string, object> v, string key) { double n; return double.TryParse(Text(v, key), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out n) ? n : 0; }
    public static object[] Array(object value) { return value as object[] ?? new object[0]; }
    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes.
    /// </summary>
    public static string Hash(string s) { using (var h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant(); } }
    public static byte[] Bytes(int n) { byte[] b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
    /// <summary>
    /// Extra DPAPI entropy; Unprotect must be given the same purpose string that Protect used.
    /// </summary>
    public static byte[] Entropy(string s) { return Encoding.UTF8.GetBytes("PrilaBex/v1/" + s); }
    public static void Protect(string path, object value)
    {
        byte[] plain = Encoding.UTF8.GetBytes(Json.Serialize(value));
        byte[] secret = ProtectedData.Protect(plain, Entropy("state"), DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then replacing or moving it swaps the target in one
        // step, so a reader never sees half-written bytes.
        File.WriteAllBytes(path + ".tmp", secret);
        if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
    }
    public static Dictionary<string, object> Read(string path)
    {
        // A missing file, data protected for another user, or corrupt JSON all yield an empty
        // dictionary.
        try { return Map(Json.DeserializeObject(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy("state"), DataProtectionScope.CurrentUser)))); }
        catch { return new Dictionary<string, object>(); }
    }
}

internal sealed class ApiFailure : Exception
{
    public readonly int Status;
    public readonly bool SessionInvalid;
    /// <summary>
    /// SessionInvalid is set only for a 401 carrying the code "SESSION_INVALID".
    /// </summary>
    public ApiFailure(int status, string message, string code = "") : base(message) { Status = status; SessionInvalid = status == 401 && code == "SESSION_INVALID"; }
}

internal sealed class Session
{
    public readonly string Folder;
    public HttpClient Http;
    public CookieContainer Cookies = new CookieContainer();
    public Dictionary<string, object> State;
    private readonly object saveLock = new object();
    /// <summary>
    /// Revoke increments Epoch; Request compares it before and after reading a body to discard
    /// stale replies.
    /// </summary>
    public int Epoch;
    public string Account { get { return Data.Text(State, "account"); } }
    /// <summary>
    /// Both name and email must be non-empty.
    /// </summary>
    public bool Remembered { get { return Data.Text(State, "name") != "" && Data.Text(State, "email") != ""; } }
    public bool Revoked { get { return State.ContainsKey("revoked") && Convert.ToBoolean(State["revoked"]); } }
    public Session(string folder)
    {
        Folder = folder; Directory.CreateDirectory(folder); State = Data.Read(Path.Combine(folder, "sesion.bin"));
        // Only cookies saved for the customer and media origins are restored, with path "/",
        // HttpOnly and Secure; expiry is in Unix ms, and a malformed entry is skipped by the
        // catch.
        foreach (object raw in Data.Array(State.ContainsKey("cookies") ? State["cookies"] : null)) { var co = Data.Map(raw); try {
            string origin = Data.Text(co, "origin");
            if (origin != Rules.Customer && origin != Rules.Media) continue;
            var c = new Cookie(Data.Text(co, "name"), Data.Text(co, "value"), "/") { HttpOnly = true, Secure = true }; double expires = Data.Number(co, "expires"); if (expires > 0) c.Expires = DateTimeOffset.FromUnixTimeMilliseconds((long)expires).UtcDateTime; Cookies.Add(new Uri(origin), c);
        } catch { } }
        // Redirects are not followed, so a 3xx reaches Request as a non-success status and is
        // handled as a failure.
        var handler = new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) }; Http.DefaultRequestHeaders.UserAgent.ParseAdd("VelleLorWindows/1.1.13");
    }
    public void Save()
    {
        // Serializes saves that may come from concurrent async continuations.
        lock (saveLock)
        {
        var cookies = new List<object>();
        foreach (string host in new[] { Rules.Customer, Rules.Media })
        {
            var cc = Cookies.GetCookies(new Uri(host));
            // A cookie missing from the collection ends the loop early. Expired cookies are
            // dropped, and an unset expiry is stored as 0, which the constructor reads as no
            // expiry.
            for (int i = 0; i < cc.Count; i++) { Cookie c; try { c = cc[i]; } catch (ArgumentOutOfRangeException) { break; } if (!c.Expired) cookies.Add(new { name = c.Name, value = c.Value, origin = host, expires = c.Expires == DateTime.MinValue ? 0 : new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeMilliseconds() }); }
        }
        // A copy of State is serialized, so the snapshot is taken inside the lock.
        State["cookies"] = cookies; Data.Protect(Path.Combine(Folder, "sesion.bin"), new Dictionary<string, object>(State));
        }
    }
    public void Revoke()
    {
        // Incremented first, so any request still in flight throws OperationCanceledException once
        // its body has been read.
        Epoch++;
        State["revoked"] = true; State["active"] = false; State.Remove("cookies");
        Cookies = new CookieContainer();
        Http.Dispose(); Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25) };
        Save();
    }
    public void Logout()
    {
        // Revoke persists the revoked flag; after Clear, the second Save leaves only an empty
        // cookie list in the file.
        Revoke(); State.Clear();
        Save();
    }
    public async Task<object> Request(string origin, string path, string method, object payload)
    {
        // Requests go only to the public, customer and media origins; the local origin is refused.
        if (origin != Rules.Public && origin != Rules.Customer && origin != Rules.Media) throw new Exception("Destino inválido.");
        int generation = Epoch;
        using (var request = new HttpRequestMessage(new HttpMethod(method), origin + path))
        {
            request.Headers.Add("Origin", origin);
            // A null POST payload is sent as "{}".
            if (method == "POST") request.Content = new StringContent(Data.Json.Serialize(payload ?? new { }), Encoding.UTF8, "application/json");
            using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
            // The declared length is checked before the body is read; the character count is
            // checked again afterwards, because the header may be missing.
            long? declared = response.Content.Headers.ContentLength; if (declared > 32L * 1024 * 1024) throw new Exception("Respuesta demasiado grande.");
            string text = await response.Content.ReadAsStringAsync();
            if (generation != Epoch) throw new OperationCanceledException("La sesión cambió. Vuelve a intentarlo.");
            if (text.Length > 32 * 1024 * 1024) throw new Exception("Respuesta demasiado grande.");
            // A body that is not JSON gives the same generic message, even for an error status.
            object value; try { value = Data.Json.DeserializeObject(text); } catch { throw new Exception("El servidor no respondió correctamente. Intenta de nuevo."); }
            if (!response.IsSuccessStatusCode)
            {
                var err = Data.Map(value); throw new ApiFailure((int)response.StatusCode, Data.Text(err, "error") == "" ? "No se pudo completar la solicitud." : Data.Text(err, "error"), Data.Text(err, "code"));
            }
            // Saving after every success persists any cookies the response updated.
            Save(); return value;
            }
        }
    }
    public async Task<object> Api(string route, string method, object body)
    {
        if (!Rules.Api(route, method)) throw new Exception("Operación no disponible.");
        try
        {
        object value = await Request(Rules.Customer, "/api/" + route, method, body);
        if (route == "musica/estado")
        {
            // The offline account must be 64 lowercase hex characters, otherwise the whole status
            // reply is rejected.
            var document = Data.Map(value); var offline = Data.Map(document.ContainsKey("offline") ? document["offline"] : null);
            string oldAccount = Account, account = Data.Text(offline, "account");
            if (!Rules.Match(account, "^[a-f0-9]{64}$")) throw new Exception("No se pudo verificar la autorización de Música.");
            string file = Path.Combine(Folder, "licencia-" + Data.Hash(account) + ".bin"); double expires = Data.Number(document, "expires");
            // The license file is named after a hash of the account. A positive expiry from the
            // server is stored there, otherwise the last stored value is reused.
            if (expires > 0) Data.Protect(file, new { expires }); else expires = Data.Number(Data.Read(file), "expires");
            State["active"] = document.ContainsKey("active") && Convert.ToBoolean(document["active"]); State["expires"] = expires; State["account"] = account;
            State["serverNow"] = Data.Number(offline, "serverNow"); State["confirmedWall"] = Data.Now; State["lastWall"] = Data.Now;
            State["verifyAt"] = Data.Number(offline, "verifyAt"); State["resetAt"] = Data.Number(offline, "resetAt"); State["revoked"] = false;
            // Switching to a different account discards the "personal" data.
            if (oldAccount != "" && oldAccount != Account) State.Remove("personal"); Save();
        }
        if (route == "historial") { var document = Data.Map(value); State["name"] = Data.Text(Data.Map(document["profile"]), "name"); State["history"] = value; State["revoked"] = false; Save(); }
        return value;
        }
        catch (ApiFailure f) { if (f.SessionInvalid && route != "entrar" && route != "registro" && route != "clave/solicitar") Revoke(); throw; }
    }
    public bool License()
    {
        if (Revoked || !Remembered || Account == "" || !State.ContainsKey("active") || !Convert.ToBoolean(State["active"])) return false;
        double serverNow = Data.Number(State, "serverNow"), confirmed = Data.Number(State, "confirmedWall"), previous = Data.Number(State, "lastWall");
        // Fails if the wall clock is more than 120 s behind the later of the confirmed and
        // last-seen times, which treats the clock as moved back.
        if (serverNow <= 0 || confirmed <= 0 || Data.Now + 120000 < Math.Max(confirmed, previous)) return false;
        // Updated only in memory; it is persisted on the next Save.
        State["lastWall"] = Math.Max(previous, Data.Now);
        // Estimated server time is serverNow plus wall time elapsed since confirmation. Example:
        // serverNow 1,000,000, confirmed 500,000, now 560,000 gives 1,060,000, which must be below
        // expires.
        return serverNow + Math.Max(0, Data.Now - confirmed) < Data.Number(State, "expires");
    }
    public long TrustedNow()
    {
        double confirmed = Data.Number(State, "confirmedWall"), serverNow = Data.Number(State, "serverNow");
        if (serverNow <= 0 || Data.Now + 120000 < Math.Max(confirmed, Data.Number(State, "lastWall"))) return 0;
        // Same estimate as License; 0 means no server time is available or the clock moved back.
        return (long)(serverNow + Math.Max(0, Data.Now - confirmed));
    }
    /// <summary>
    /// Cache entries are keyed by the SHA-256 of the name; Cached returns an empty dictionary when
    /// the entry is missing.
    /// </summary>
    public object Cached(string name) { return Data.Read(Path.Combine(Folder, Data.Hash(name) + ".bin")); }
    public void Cache(string name, object data) { Data.Protect(Path.Combine(Folder, Data.Hash(name) + ".bin"), data); }
}
