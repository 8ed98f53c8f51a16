/*
 * Hosts a WebView2 browser that loads a bundled HTML interface from a local origin and acts as
 * that page's backend. Page messages arrive in Command, which dispatches on an action name and
 * replies with a JSON message carrying the same request number. Resource serves the embedded files
 * and media for that origin, resolving random stream ids issued by StreamUrl either to encrypted
 * local downloads or to requests proxied to the media server. A shared generation counter ties
 * streams, preparations and downloads to the session that started them; login, logout and
 * revocation bump it and empty the stream map. A five-second timer pushes license status and calls
 * CheckSession, while the tray menu and media keys send control messages to the page.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Main window, the bridge between the embedded page and the account, catalog and media servers
/// reached through Session.
/// </summary>
sealed class ClientWindow : Form {
    /// <summary>
    /// When true, data lives in a throwaway temp folder and every account, playback and download
    /// action is refused.
    /// </summary>
    private readonly bool preview;
    private readonly string folder;
    private readonly Session session;
    private WebView2 view;
    /// <summary>
    /// ready is set by the page's "ready" message and gates Send and the timer; closing is set
    /// first in FormClosing; downloading lets only one download run at a time.
    /// </summary>
    private bool ready, closing, downloading, fullScreen;
    /// <summary>
    /// Bumped on login, register, logout and revocation; work captures it and stops once it
    /// differs.
    /// </summary>
    private int generation;
    /// <summary>
    /// Window state saved on entering full screen so SetFullScreen can put it back.
    /// </summary>
    private FormBorderStyle savedBorder;
    private FormWindowState savedWindow;
    private Rectangle savedBounds;
    private NotifyIcon tray;
    private System.Windows.Forms.Timer timer;
    /// <summary>
    /// Maps 32-hex stream ids to a media path or to "offline:" plus a track id; Resource only
    /// serves ids found here.
    /// </summary>
    private readonly Dictionary<string, string> streams = new Dictionary<string, string>();
    /// <summary>
    /// Catalog entries keyed by 20-hex id, rebuilt by each Catalog call; Play and Download only
    /// accept ids present here.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object>> tracks = new Dictionary<string, Dictionary<string, object>>();
    /// <summary>
    /// Last receipt image picked by the user, kept for shareReceipt; disposed when replaced and on
    /// close.
    /// </summary>
    private Bitmap preparedReceipt;
    /// <summary>
    /// Per-account index of downloaded songs, each entry holding seed, bytes, created and title;
    /// loaded by LoadDownloads.
    /// </summary>
    private Dictionary<string, object> downloads = new Dictionary<string, object>();
    /// <summary>
    /// Account whose index is loaded in downloads; SaveDownloads writes under this account's file
    /// name.
    /// </summary>
    private string downloadsAccount = "";
    /// <summary>
    /// Stops overlapping CheckSession runs when a check takes longer than one timer tick.
    /// </summary>
    private bool checking;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    /// <summary>
    /// Runs once the native window exists, so Handle is valid for the DWM calls. Their return codes
    /// are ignored and any exception is swallowed, so window creation carries on either way.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            int dark = 1;
            DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            DwmSetWindowAttribute(Handle, 19, ref dark, 4);
            int rounded = 2;
            DwmSetWindowAttribute(Handle, 33, ref rounded, 4);
        } catch {
        }
    }

    public ClientWindow(bool preview) {
        this.preview = preview;
        // Preview uses a new random temp folder on each run, so nothing carries over between
        // previews; otherwise data goes under local application data.
        folder = preview ? Path.Combine(Path.GetTempPath(), "VelleLorPreview-" + Guid.NewGuid().ToString("N")) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaBex");
        session = new Session(folder);
        Text = preview ? "VelleLor · Vista de diseño" : "VelleLor";
        AutoScaleMode = AutoScaleMode.Dpi;
        // Sizes are clamped to the primary working area; for example, a 1366×728 area gives a
        // 1366×728 window and a 680×500 minimum.
        Rectangle bounds = Screen.PrimaryScreen.WorkingArea;
        MinimumSize = new Size(Math.Min(680, bounds.Width), Math.Min(500, bounds.Height));
        Size = new Size(Math.Min(1380, bounds.Width), Math.Min(900, bounds.Height));
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(10, 15, 13);
        Icon = AppIcon();
        // WebView startup waits for Shown, so the form is already on screen while the browser
        // initializes.
        Shown += async (s, e) => await Start();
        // closing is set before anything else so Send and download progress callbacks stop posting
        // to a closing page.
        FormClosing += (s, e) => {
            closing = true;
            session.Save();
            if (tray != null) tray.Dispose();
            if (preparedReceipt != null) preparedReceipt.Dispose();
        };
    }

    /// <summary>
    /// Returns the stock application icon; the tray icon reuses it through the form's Icon.
    /// </summary>
    public static Icon AppIcon() {
        return SystemIcons.Application;
    }

    /// <summary>
    /// Builds the WebView with its user data under the "Navegador" subfolder, locks down browser
    /// features, and routes every request for the local origin to Resource. If the WebView2 runtime
    /// cannot start, the catch swaps the browser for a message panel and a button that opens the
    /// runtime download page.
    /// </summary>
    private async Task Start() {
        view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(view);
        try {
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "Navegador"));
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            // Any navigation whose scheme, host and port differ from Rules.Local is cancelled, so
            // the view never leaves the local origin.
            core.NavigationStarting += (s, e) => {
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != Rules.Local) e.Cancel = true;
            };
            // New windows, permission prompts and browser downloads are all refused.
            core.NewWindowRequested += (s, e) => e.Handled = true;
            core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (s, e) => e.Cancel = true;
            // Fullscreen video in the page drives the whole form into or out of borderless full
            // screen.
            core.ContainsFullScreenElementChanged += (s, e) => SetFullScreen(core.ContainsFullScreenElement);
            core.WebMessageReceived += Command;
            // The filter sends every request under the local origin to Resource instead of the
            // network.
            core.AddWebResourceRequestedFilter(Rules.Local + "/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Resource;
            core.Navigate(Rules.Local + "/");
            // The tray icon and its menu are built only after the browser starts; the menu entries
            // post control actions to the page.
            tray = new NotifyIcon { Icon = Icon, Text = "VelleLor", Visible = true };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Abrir VelleLor", null, (s, e) => Restore());
            menu.Items.Add("Reproducir / Pausa", null, (s, e) => Send(new { type = "control", action = "toggle" }));
            menu.Items.Add("Anterior", null, (s, e) => Send(new { type = "control", action = "previous" }));
            menu.Items.Add("Siguiente", null, (s, e) => Send(new { type = "control", action = "next" }));
            menu.Items.Add("Cambiar modo", null, (s, e) => Send(new { type = "control", action = "mode" }));
            menu.Items.Add("Salir", null, (s, e) => Close());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => Restore();
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 5000;
            // While signed in and not in preview, each tick posts the license state and moves
            // lastWall to the larger of its stored value and now, so the stored value never goes
            // backwards. CheckSession then runs on every tick and applies its own guards.
            timer.Tick += async (s, e) => {
                if (ready && !preview && session.Remembered && !session.Revoked) {
                    Send(new { type = "license", licensed = session.License() });
                    session.State["lastWall"] = Math.Max(Data.Number(session.State, "lastWall"), Data.Now);
                    session.Save();
                }
                await CheckSession();
            };
            timer.Start();
        } catch {
            Controls.Clear();
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(50), FlowDirection = FlowDirection.TopDown };
            panel.Controls.Add(new Label { Text = "VelleLor necesita Microsoft Edge WebView2.\nInstálalo desde Microsoft y vuelve a abrir el programa.", ForeColor = Color.White, AutoSize = true, Font = new Font("Segoe UI", 14) });
            Button button = new Button { Text = "Abrir descarga oficial de Microsoft", AutoSize = true };
            button.Click += (s, e) => OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
            panel.Controls.Add(button);
            Controls.Add(panel);
        }
    }

    /// <summary>
    /// Show, then Normal, then Activate brings back a window that was hidden or minimized.
    /// </summary>
    private void Restore() {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The equality check keeps a repeated request from saving full-screen values over the saved
    /// state. On exit, the border and bounds are restored before the window state, so a window that
    /// was maximized re-maximizes from its normal bounds.
    /// </summary>
    private void SetFullScreen(bool value) {
        if (value == fullScreen) return;
        fullScreen = value;
        if (value) {
            savedBorder = FormBorderStyle;
            savedWindow = WindowState;
            // A maximized window's Bounds are the maximized ones, so its normal bounds are saved.
            savedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
        } else {
            FormBorderStyle = savedBorder;
            Bounds = savedBounds;
            WindowState = savedWindow;
        }
    }

    protected override void WndProc(ref Message m) {
        const int appCommand = 0x0319, playPause = 14, stop = 13, next = 11, previous = 12;
        // The command sits in the upper word of LParam, and the mask drops the device bits. For
        // example, 0x000E0000 gives 14, which maps to "toggle". LParam is read as a long, since a
        // mouse's command (device bit 0x80000000) overflows an int in a 64-bit process.
        if (m.Msg == appCommand) {
            int command = (int)(((long)m.LParam >> 16) & 0x07FF);
            // The stop key maps to "pause"; any other command falls through to the base handler.
            string action = command == playPause ? "toggle" : command == stop ? "pause" : command == next ? "next" : command == previous ? "previous" : null;
            if (action != null) {
                Send(new { type = "control", action = action });
                // A result of 1 together with the early return marks the message as handled, so
                // the base handler never sees it.
                m.Result = new IntPtr(1);
                return;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Messages are dropped silently until the page reports ready, once closing starts, or before
    /// the browser exists.
    /// </summary>
    private void Send(object value) {
        if (!ready || closing || view == null || view.CoreWebView2 == null) return;
        view.CoreWebView2.PostWebMessageAsJson(Data.Json.Serialize(value));
    }

    /// <summary>
    /// Matches by case-sensitive suffix; anything else, including "/", is served as HTML.
    /// </summary>
    private static string Mime(string path) {
        if (path.EndsWith(".gif")) return "image/gif";
        if (path.EndsWith(".png")) return "image/png";
        if (path.EndsWith(".js")) return "text/javascript; charset=utf-8";
        if (path.EndsWith(".css")) return "text/css; charset=utf-8";
        if (path.EndsWith(".svg")) return "image/svg+xml";
        return "text/html; charset=utf-8";
    }

    /// <summary>
    /// The deferral keeps the request open across the awaits, and the finally block completes it on
    /// every path, including the early returns. Fixed paths serve embedded files; /stream/ ids
    /// serve either a decrypted local download or a proxied media response. Failures become an
    /// empty response with a status, plus a playbackError message to the page.
    /// </summary>
    private async void Resource(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
        CoreWebView2Deferral deferral = e.GetDeferral();
        try {
            Uri uri = new Uri(e.Request.Uri);
            string path = uri.AbsolutePath;
            // Only these fixed paths map to embedded resources, for example "/desktop.js" to
            // "Escritorio.js"; the final default of the chain covers "/style.css".
            if (path == "/" || path == "/compras.js" || path == "/app.js" || path == "/desktop.js" || path == "/desktop.css" || path == "/logo.svg" || path == "/style.css" || path == "/mascota.gif" || path == "/mascota.png" || path == "/discover.js") {
                string resource = path == "/" ? "Interfaz.html" : path == "/compras.js" ? "Compras.js" : path == "/app.js" ? "App.js" : path == "/desktop.js" ? "Escritorio.js" : path == "/desktop.css" ? "Escritorio.css" : path == "/logo.svg" ? "Logo.svg" : path == "/mascota.gif" ? "Mascota.gif" : path == "/mascota.png" ? "Mascota.png" : path == "/discover.js" ? "Descubrir.js" : "Style.css";
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                // The policy limits scripts to the local origin, images to self, the public host
                // and data URLs, media to self and blob URLs, and fetches to a single external
                // host.
                e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + Mime(path) + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' " + Rules.Public + " data:; media-src 'self' blob:; connect-src https://open.er-api.com; base-uri 'none'; object-src 'none'; frame-src 'none'; form-action 'none'\r\n");
                return;
            }
            // Any other path that is not "/stream/" followed by 32 hex digits gets an empty 404.
            if (!Rules.Match(path, "^/stream/[a-f0-9]{32}$")) {
                e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "");
                return;
            }
            // The generation at request time; both the offline reader's callback and the later
            // upstream check compare against it.
            int owner = generation;
            string streamPath;
            // Substring(8) drops "/stream/" and leaves the id. An unknown id or a revoked session
            // throws a 401 ApiFailure, which the catch turns into an empty 401 response.
            if (!streams.TryGetValue(path.Substring(8), out streamPath) || session.Revoked) throw new ApiFailure(401, "Sesión no disponible.", "");
            string range = e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : null;
            // Play stores offline songs as "offline:" plus the id; Substring(8) drops that prefix.
            if (streamPath.StartsWith("offline:")) {
                string offlineId = streamPath.Substring(8);
                Dictionary<string, object> entry = Entry(offlineId);
                // Serving a local copy needs both its index entry and a current license; otherwise
                // the request gets a 403.
                if (entry == null || !session.License()) throw new ApiFailure(403, "La autorización de Música no está vigente.", "");
                long size = (long)Data.Number(entry, "bytes");
                Tuple<long, long> bytes;
                // Rules.Range receives the header (null when absent) and the file size and returns
                // an inclusive start and end. If it throws, the response is a 416 naming the full
                // size.
                try { bytes = Rules.Range(range, size); }
                catch {
                    e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 416, "Range Not Satisfiable", "Content-Range: bytes */" + size + "\r\n");
                    return;
                }
                // The reader gets the encrypted file, the stored seed, the "account:id" string and
                // the plain size. Its callback stays true only while the generation is unchanged
                // and the license holds.
                EncryptedAudio reader = new EncryptedAudio(AudioFile(offlineId), Convert.FromBase64String(Data.Text(entry, "seed")), session.Account + ":" + offlineId, size, () => owner == generation && session.License());
                reader.Position = bytes.Item1;
                // The range is inclusive, so bytes 0–999 give a length of 1000.
                long length = bytes.Item2 - bytes.Item1 + 1;
                string offlineHeaders = "Content-Type: audio/mpeg\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\nContent-Length: " + length + "\r\n" + (range == null ? "" : "Content-Range: bytes " + bytes.Item1 + "-" + bytes.Item2 + "/" + size + "\r\n");
                // The status is 206 with a Content-Range when a Range header was sent, and 200
                // otherwise.
                e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new LimitedStream(reader, length, null), range == null ? 200 : 206, "OK", offlineHeaders);
                return;
            }
            // A non-offline path that fails Rules.MediaPath throws a plain Exception, which ends
            // in the generic 503 branch.
            if (!Rules.MediaPath(streamPath)) throw new Exception();
            using (HttpRequestMessage remote = new HttpRequestMessage(HttpMethod.Get, Rules.Media + streamPath)) {
                if (range != null) {
                    // The range is checked against an unbounded size only so a malformed header
                    // throws; it is then forwarded verbatim.
                    Rules.Range(range, long.MaxValue);
                    remote.Headers.TryAddWithoutValidation("Range", range);
                }
                // ResponseHeadersRead lets the body stream through to the page instead of being
                // buffered first.
                HttpResponseMessage upstream = await session.Http.SendAsync(remote, HttpCompletionOption.ResponseHeadersRead);
                if (!upstream.IsSuccessStatusCode) {
                    int remoteStatus = (int)upstream.StatusCode;
                    upstream.Dispose();
                    throw new ApiFailure(remoteStatus, "No se puede reproducir este contenido. Comprueba tu acceso.", "");
                }
                // If a session change happened while the upstream request was in flight, the
                // response is discarded with a 401.
                if (owner != generation) {
                    upstream.Dispose();
                    throw new ApiFailure(401, "Sesión no disponible.", "");
                }
                Stream stream = await upstream.Content.ReadAsStreamAsync();
                string headers = "Cache-Control: no-store\r\nAccept-Ranges: bytes\r\nContent-Type: " + (upstream.Content.Headers.ContentType == null ? "application/octet-stream" : upstream.Content.Headers.ContentType.ToString()) + "\r\n";
                if (upstream.Content.Headers.ContentLength != null) headers += "Content-Length: " + upstream.Content.Headers.ContentLength.Value + "\r\n";
                if (upstream.Content.Headers.ContentRange != null) headers += "Content-Range: " + upstream.Content.Headers.ContentRange + "\r\n";
                // The upstream status (200 or 206) passes through. The length falls back to
                // long.MaxValue without a Content-Length, and the response object is handed to
                // LimitedStream along with its stream instead of being disposed here.
                e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new LimitedStream(stream, upstream.Content.Headers.ContentLength ?? long.MaxValue, upstream), (int)upstream.StatusCode, "OK", headers);
            }
        } catch (ApiFailure failure) {
            // An ApiFailure keeps its status, and its message is forwarded to the page.
            e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), failure.Status, "Unavailable", "");
            Send(new { type = "playbackError", message = failure.Message });
        } catch {
            // Any other failure becomes a 503 and a message pointing the user to downloaded songs.
            e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 503, "Unavailable", "");
            Send(new { type = "playbackError", message = "No hay conexión con el servidor. Puedes escuchar las canciones descargadas." });
        } finally {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Only "offline:" ids or valid media paths get a URL. Each call makes a fresh random 32-hex id
    /// that matches the pattern Resource checks. Once the map holds more than 500 entries it is
    /// emptied entirely, which invalidates every earlier URL.
    /// </summary>
    private string StreamUrl(string path) {
        if (!path.StartsWith("offline:") && !Rules.MediaPath(path)) throw new Exception("Ruta de reproducción no válida.");
        if (streams.Count > 500) streams.Clear();
        string id = Guid.NewGuid().ToString("N");
        streams[id] = path;
        return Rules.Local + "/stream/" + id;
    }

    /// <summary>
    /// Two steps. The customer server returns a link that must be absolute, sit exactly on the
    /// Rules.Media authority and carry no user info. The 64-hex token in its fragment, as in
    /// "#a=1&amp;token=" plus 64 hex digits, is then posted to the media server's entry endpoint.
    /// music selects the music endpoints with an id body; otherwise the rental endpoints with a
    /// code body.
    /// </summary>
    private async Task Grant(bool music, string id) {
        Dictionary<string, object> response = Data.Map(await session.Request(Rules.Customer, music ? "/api/musica/enlace" : "/api/reproduccion/enlace", "POST", music ? (object)new { id = id } : new { code = id }));
        Uri uri;
        if (!Uri.TryCreate(Data.Text(response, "url"), UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != Rules.Media || uri.UserInfo != "") throw new Exception("Enlace de reproducción inválido.");
        Match match = Regex.Match(uri.Fragment, "(?:^#|&)token=([a-f0-9]{64})(?:&|$)");
        if (!match.Success) throw new Exception("Enlace incompleto.");
        await session.Request(Rules.Media, music ? "/api/musica/entrar" : "/api/reproduccion/entrar", "POST", new { token = match.Groups[1].Value });
    }

    /// <summary>
    /// Polls the media path up to 240 times, 1.5 seconds apart (about six minutes), until it
    /// reports "ready". Before each poll, a generation change or a closing window aborts it with a
    /// cancellation message.
    /// </summary>
    private async Task Prepare(string path, int owner) {
        if (!Rules.MediaPath(path)) throw new Exception();
        for (int i = 0; i < 240; i++) {
            if (owner != generation || closing) throw new Exception("Reproducción cancelada.");
            Dictionary<string, object> state = Data.Map(await session.Request(Rules.Media, path, "POST", new { }));
            if (Data.Text(state, "state") == "ready") return;
            await Task.Delay(1500);
        }
        throw new Exception("La preparación está tardando. Vuelve a intentarlo en unos minutos.");
    }

    /// <summary>
    /// The id must be 20 hex digits and present in the last loaded catalog. A downloaded copy under
    /// a current license is streamed locally with no network call. Otherwise access is granted and
    /// the file prepared, and the same quality query is used for preparing and for streaming:
    /// "calidad=ligera" for audio and "compatible=1" for anything else.
    /// </summary>
    private async Task<object> Play(string id) {
        Dictionary<string, object> track;
        if (!Rules.Match(id, "^[a-f0-9]{20}$") || !tracks.TryGetValue(id, out track)) throw new Exception("Canción no disponible.");
        LoadDownloads();
        SweepDownloads();
        if (Entry(id) != null && session.License()) return new { url = StreamUrl("offline:" + id), offline = true, kind = "audio" };
        await Grant(true, id);
        bool audio = Data.Text(track, "kind") == "audio";
        string quality = audio ? "?calidad=ligera" : "?compatible=1";
        await Prepare("/api/musica/preparar/" + id + quality, generation);
        return new { url = StreamUrl("/api/musica/archivo/" + id + quality), offline = false, kind = audio ? "audio" : "video" };
    }

    /// <summary>
    /// Reloads only when the account changes; the file name uses Data.Hash of the account, so each
    /// account has its own index.
    /// </summary>
    private void LoadDownloads() {
        if (downloadsAccount == session.Account) return;
        downloadsAccount = session.Account;
        downloads = Data.Read(Path.Combine(folder, "descargas-" + Data.Hash(downloadsAccount) + ".bin"));
    }
    /// <summary>
    /// The name hashes "account:id", so the same song downloaded by two accounts lands in different
    /// files.
    /// </summary>
    private string AudioFile(string id) {
        return Path.Combine(folder, "Audio", Data.Hash(session.Account + ":" + id) + ".enc");
    }
    private Dictionary<string, object> Entry(string id) {
        object value;
        if (!downloads.TryGetValue(id, out value)) return null;
        return Data.Map(value);
    }
    private void SaveDownloads() { Data.Protect(Path.Combine(folder, "descargas-" + Data.Hash(downloadsAccount) + ".bin"), downloads); }
    /// <summary>
    /// Does nothing when the time or the expiry is not positive. Otherwise each entry is removed,
    /// with its file deleted, when Rules.RemoveDownload decides from now, expires, resetAt and the
    /// entry's created value, or when its encrypted file is gone. Keys are copied first so entries
    /// can be removed during the loop, and the index is saved only if something changed.
    /// </summary>
    private void SweepDownloads() {
        long now = session.TrustedNow();
        double expires = Data.Number(session.State, "expires"), resetAt = Data.Number(session.State, "resetAt");
        if (now <= 0 || expires <= 0) return;
        bool changed = false;
        foreach (string id in downloads.Keys.ToArray()) {
            Dictionary<string, object> entry = Entry(id);
            if (Rules.RemoveDownload(now, expires, resetAt, Data.Number(entry, "created")) || !File.Exists(AudioFile(id))) {
                string file = AudioFile(id);
                if (File.Exists(file)) File.Delete(file);
                downloads.Remove(id);
                changed = true;
            }
        }
        if (changed) SaveDownloads();
    }

    private async Task<object> Download(string id) {
        if (downloading) throw new Exception("Espera a que termine la descarga actual.");
        Dictionary<string, object> meta;
        if (!tracks.TryGetValue(id, out meta) || Data.Text(meta, "kind") != "audio") throw new Exception("Solo se descargan canciones.");
        // The flag is held during the status call too, so a second request that arrives while it
        // is awaited stops at the check above.
        downloading = true;
        // The status call refreshes the license before it is checked below; the flag is released
        // afterwards whether or not the call fails.
        try { await session.Api("musica/estado", "GET", null); } finally { downloading = false; }
        LoadDownloads();
        SweepDownloads();
        if (!session.License()) throw new Exception("Necesitas un plan de Música activo.");
        // A song already in the index returns its id without downloading again.
        if (Entry(id) != null) return new { id = id };
        // The flag is raised again for the rest of the download and released in the finally block.
        downloading = true;
        // The generation and account captured here are compared after the download to catch a
        // session change.
        int owner = generation;
        string account = session.Account;
        Directory.CreateDirectory(Path.Combine(folder, "Audio"));
        // Data is written to a ".partial" file that replaces the final file only at the end; the
        // finally block deletes any leftover partial file.
        string file = AudioFile(id), part = file + ".partial";
        try {
            await Grant(true, id);
            await Prepare("/api/musica/preparar/" + id + "?calidad=original", owner);
            using (HttpResponseMessage response = await session.Http.GetAsync(Rules.Media + "/api/musica/archivo/" + id + "?calidad=original", HttpCompletionOption.ResponseHeadersRead)) {
                if (!response.IsSuccessStatusCode) throw new Exception("No se pudo descargar esta canción.");
                long bytes = response.Content.Headers.ContentLength ?? 0;
                // The response must state a length between 1 byte and 500 MiB; a missing length
                // counts as 0 and is refused.
                if (bytes <= 0 || bytes > 500L * 1024 * 1024) throw new Exception("Esta descarga supera el espacio permitido.");
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(folder));
                if (!Rules.DownloadFits(drive.AvailableFreeSpace, drive.TotalSize, bytes)) throw new Exception("No hay espacio suficiente en tu equipo.");
                // Each download gets a fresh 32-byte seed, stored in its index entry for
                // decryption later.
                byte[] seed = Data.Bytes(32);
                using (Stream input = await response.Content.ReadAsStreamAsync()) {
                    // Encryption runs on the thread pool. CheckedInput wraps the body with the
                    // session callback, the expected byte count and a progress callback. Progress
                    // is marshalled to the UI thread with BeginInvoke, rounded, and skipped once
                    // the form is closing.
                    await Task.Run(() => EncryptedAudio.Write(part, new CheckedInput(input, () => owner == generation && session.License(), bytes, percent => { if (!closing) BeginInvoke((Action)delegate { Send(new { type = "downloadProgress", id = id, percent = Math.Round(percent) }); }); }), seed, account + ":" + id));
                }
                if (owner != generation || account != session.Account || !session.License()) throw new Exception("La sesión cambió durante la descarga.");
                // Opening the finished part with EncryptedAudio before the move means an exception
                // from it ends the download with no index entry.
                using (new EncryptedAudio(part, seed, account + ":" + id, bytes, () => true)) {}
                if (File.Exists(file)) File.Delete(file);
                File.Move(part, file);
                // The entry is round-tripped through JSON so it is stored as the same kind of
                // dictionary as entries read from disk.
                downloads[id] = Data.Map(Data.Json.DeserializeObject(Data.Json.Serialize(new { seed = Convert.ToBase64String(seed), bytes, created = session.TrustedNow(), title = Data.Text(meta, "title") })));
                SaveDownloads();
                Send(new { type = "downloaded", id = id });
                return new { id = id };
            }
        } finally {
            downloading = false;
            if (File.Exists(part)) File.Delete(part);
        }
    }

    /// <summary>
    /// Fetches the public catalog and caches it; on failure it falls back to the cached copy and
    /// reports current as false. tracks is rebuilt with only 20-hex ids from the three allowed
    /// sections. Ids first seen on a remote fetch are stamped in newCatalog, and stamps drop once
    /// the track leaves the catalog or the stamp is older than 604800000 Data.Now units.
    /// </summary>
    private async Task<object> Catalog() {
        Dictionary<string, object> saved = Data.Map(session.Cached("catalog"));
        HashSet<string> oldIds = new HashSet<string>(Data.Array(saved.ContainsKey("items") ? saved["items"] : null).Select(x => Data.Text(Data.Map(x), "id")));
        bool remote = false;
        object result;
        try {
            result = await session.Request(Rules.Public, "/musica/catalogo.json", "GET", null);
            session.Cache("catalog", result);
            remote = true;
        } catch {
            result = saved;
        }
        tracks.Clear();
        Dictionary<string, object> catalog = Data.Map(result);
        foreach (object value in Data.Array(catalog.ContainsKey("items") ? catalog["items"] : null)) {
            Dictionary<string, object> track = Data.Map(value);
            string id = Data.Text(track, "id");
            if (Rules.Match(id, "^[a-f0-9]{20}$") && new[] { "musica", "infantil-audio", "infantil-video" }.Contains(Data.Text(track, "section"))) tracks[id] = track;
        }
        Dictionary<string, object> firstSeen = Data.Map(session.Cached("newCatalog"));
        foreach (string key in firstSeen.Keys.ToArray()) if (!tracks.ContainsKey(key) || Data.Number(firstSeen, key) < Data.Now - 604800000L) firstSeen.Remove(key);
        // New ids are marked only after a remote fetch and only when a previous catalog existed,
        // so a first run does not mark every track as new.
        if (remote && oldIds.Count > 0) foreach (string addedId in tracks.Keys.Where(x => !oldIds.Contains(x))) firstSeen[addedId] = Data.Now;
        session.Cache("newCatalog", firstSeen);
        return new { tracks = tracks.Values.ToArray(), current = remote, updated = Data.Text(catalog, "updated") };
    }

    /// <summary>
    /// Public highlights come from the network, or from the cache on failure. Cached catalog items
    /// stamped in newCatalog by Catalog are then appended, and the result is capped at 60 items.
    /// </summary>
    private async Task<object> Highlights() {
        List<object> items = new List<object>();
        try {
            Dictionary<string, object> saved = Data.Map(await session.Request(Rules.Public, "/api/novedades", "GET", null));
            session.Cache("publicHighlights", saved);
            items.AddRange(Data.Array(saved.ContainsKey("items") ? saved["items"] : null));
        } catch {
            Dictionary<string, object> cached = Data.Map(session.Cached("publicHighlights"));
            items.AddRange(Data.Array(cached.ContainsKey("items") ? cached["items"] : null));
        }
        Dictionary<string, object> firstSeen = Data.Map(session.Cached("newCatalog"));
        Dictionary<string, object> catalog = Data.Map(session.Cached("catalog"));
        foreach (object value in Data.Array(catalog.ContainsKey("items") ? catalog["items"] : null)) {
            Dictionary<string, object> item = Data.Map(value);
            if (firstSeen.ContainsKey(Data.Text(item, "id"))) items.Add(item);
        }
        return new { items = items.Take(60).ToArray() };
    }

    /// <summary>
    /// Loads and sweeps downloads first, so the reported list leaves out expired or missing files.
    /// The player state is cached per account and is null without an account.
    /// </summary>
    private object LocalState() {
        LoadDownloads();
        SweepDownloads();
        return new { signedIn = session.Remembered && !session.Revoked, name = Data.Text(session.State, "name"), email = Data.Text(session.State, "email"), licensed = session.License(), expires = Data.Number(session.State, "expires"), downloads = downloads.Keys.ToArray(), history = session.State.ContainsKey("history") ? session.State["history"] : null, player = session.Account == "" ? null : session.Cached(session.Account + ":player") };
    }

    /// <summary>
    /// Checks the profile on every call; the music status and the download sweep run only when more
    /// than 60000 Data.Now units have passed since "checked". Errors other than a revoking 401 are
    /// swallowed, and checking is reset in finally so the next tick can run.
    /// </summary>
    private async Task CheckSession() {
        if (checking || !ready || preview || !session.Remembered || session.Revoked) return;
        checking = true;
        try {
            await session.Api("perfil", "GET", null);
            if (Data.Now - Data.Number(session.State, "checked") > 60000) {
                await session.Api("musica/estado", "GET", null);
                session.State["checked"] = Data.Now;
                LoadDownloads();
                SweepDownloads();
            }
            Send(new { type = "license", licensed = session.License() });
        } catch (ApiFailure failure) {
            if (failure.Status == 401 && session.Revoked) {
                // A 401 that revoked the session bumps the generation and empties the stream map,
                // so open streams and pending preparations stop.
                generation++;
                streams.Clear();
                Send(new { type = "revoked", message = "Tu sesión terminó o la cuenta se abrió en otro dispositivo. Inicia sesión de nuevo." });
            }
        } catch {
        } finally {
            checking = false;
        }
    }

    /// <summary>
    /// A URL runs through the shell only after Rules.External accepts it.
    /// </summary>
    private void OpenExternal(string url) {
        if (!Rules.External(url)) throw new Exception("Este enlace no está permitido.");
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Messages from another source, over 300000 characters, unparsable, or without a 1–10 digit
    /// request number are dropped with no reply. Every other message gets exactly one reply echoing
    /// its request number, with ok true and a value, or ok false and an error text.
    /// </summary>
    private async void Command(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        Dictionary<string, object> message = null;
        try {
            if (e.Source != Rules.Local + "/") return;
            if (e.WebMessageAsJson.Length > 300000) return;
            message = Data.Map(Data.Json.DeserializeObject(e.WebMessageAsJson));
        } catch {
            return;
        }
        string request = Data.Text(message, "request"), action = Data.Text(message, "action");
        if (!Rules.Match(request, "^\\d{1,10}$")) return;
        object payload = null;
        try {
            object rawPayload = message.ContainsKey("payload") ? message["payload"] : null;
            Dictionary<string, object> data = Data.Map(rawPayload);
            // "ready" enables Send; preview returns a fixed placeholder state instead of account
            // data.
            if (action == "ready") {
                ready = true;
                payload = new { preview = preview, state = preview ? new { name = "Vista de diseño", signedIn = false } : LocalState() };
            } else if (action == "catalog") payload = await Catalog();
            else if (action == "highlights") payload = await Highlights();
            else if (action == "movies") {
                try {
                    payload = await session.Request(Rules.Public, "/catalogo-publico.json", "GET", null);
                    session.Cache("movies", new { items = payload });
                } catch {
                    Dictionary<string, object> saved = Data.Map(session.Cached("movies"));
                    payload = saved.ContainsKey("items") ? saved["items"] : new object[0];
                }
            } else if (action == "external") {
                OpenExternal(Data.Text(data, "url"));
                payload = new { ok = true };
            } else if (action == "login") {
                if (preview) throw new Exception("Esta vista no inicia sesión en una cuenta real.");
                // The generation is bumped and the old session cleared before signing in, so a
                // failed login leaves the user signed out with no open streams.
                generation++;
                streams.Clear();
                session.Logout();
                await session.Api("entrar", "POST", new { email = Data.Text(data, "email"), password = Data.Text(data, "password") });
                session.State["email"] = Data.Text(data, "email");
                await session.Api("historial", "GET", null);
                // A failing music status check is tolerated unless it is a 401, which aborts the
                // login.
                try { await session.Api("musica/estado", "GET", null); } catch (ApiFailure failure) { if (failure.Status == 401) throw; }
                payload = LocalState();
            } else if (action == "register") {
                if (preview) throw new Exception("Esta vista no crea cuentas.");
                generation++;
                streams.Clear();
                session.Logout();
                // The raw payload goes to the server as sent; only the email is also read locally.
                await session.Api("registro", "POST", rawPayload);
                session.State["email"] = Data.Text(data, "email");
                await session.Api("historial", "GET", null);
                try { await session.Api("musica/estado", "GET", null); } catch (ApiFailure failure) { if (failure.Status == 401) throw; }
                payload = LocalState();
            } else if (action == "recover") {
                if (preview) throw new Exception("Esta vista no envía correos.");
                payload = await session.Api("clave/solicitar", "POST", new { email = Data.Text(data, "email") });
            } else if (action == "logout") {
                generation++;
                streams.Clear();
                // The server logout is attempted but any failure is ignored; the local logout
                // always runs.
                if (!preview) { try { await session.Api("salir", "POST", new { }); } catch {} }
                session.Logout();
                payload = new { ok = true };
            } else if (action == "state") payload = LocalState();
            else if (action == "playerState") {
                if (preview || !session.Remembered || session.Revoked || session.Account == "") throw new Exception("Inicia sesión.");
                // Rules.Player builds the stored player state from the page data and the loaded
                // tracks; it is cached per account.
                object player = Rules.Player(data, tracks);
                session.Cache(session.Account + ":player", player);
                payload = new { ok = true };
            } else if (action == "api") {
                if (preview) throw new Exception("La vista de diseño no modifica cuentas ni pedidos.");
                if (!session.Remembered || session.Revoked) throw new ApiFailure(401, "Inicia sesión.", "");
                string route = Data.Text(data, "route"), method = Data.Text(data, "method");
                // Routes that sign in, register, sign out or request password mail must use their
                // own actions, not this generic one.
                if (new[] { "entrar", "registro", "salir", "clave/solicitar" }.Contains(route)) throw new Exception("Operación no disponible.");
                object body = data.ContainsKey("body") ? data["body"] : null;
                // Successful GETs are cached per account and route. If a GET fails for another
                // reason than an ApiFailure or a cancellation, the cached value is returned
                // instead, with dictionaries flagged "_offline"; anything else is rethrown.
                try {
                    payload = await session.Api(route, method, body);
                    if (method == "GET") session.Cache(session.Account + ":" + route, new { value = payload });
                } catch (ApiFailure) {
                    throw;
                } catch (OperationCanceledException) {
                    throw;
                } catch {
                    if (method != "GET") throw;
                    Dictionary<string, object> cached = Data.Map(session.Cached(session.Account + ":" + route));
                    if (!cached.ContainsKey("value")) throw;
                    payload = cached["value"];
                    if (payload is Dictionary<string, object>) ((Dictionary<string, object>)payload)["_offline"] = true;
                }
            } else if (action == "play") {
                if (preview) throw new Exception("La vista de diseño no reproduce desde tu cuenta.");
                payload = await Play(Data.Text(data, "id"));
            } else if (action == "download") {
                if (preview) throw new Exception("La vista de diseño no descarga canciones.");
                payload = await Download(Data.Text(data, "id"));
            } else if (action == "removeDownload") {
                // Allowed even in preview; the id is still restricted to 20 hex digits before a
                // file name is built from it.
                string id = Data.Text(data, "id");
                if (!Rules.Match(id, "^[a-f0-9]{20}$")) throw new Exception();
                LoadDownloads();
                string removedFile = AudioFile(id);
                if (File.Exists(removedFile)) File.Delete(removedFile);
                downloads.Remove(id);
                SaveDownloads();
                payload = new { ok = true };
            } else if (action == "movie") {
                if (preview) throw new Exception("La vista de diseño no reproduce alquileres.");
                string code = Data.Text(data, "code");
                // Rental codes are 1–8 digits; access is granted with the code before the playback
                // details are fetched.
                if (!Rules.Match(code, "^\\d{1,8}$")) throw new Exception("Película no disponible.");
                await Grant(false, code);
                payload = await session.Request(Rules.Media, "/api/reproducciones/" + code, "GET", null);
            } else if (action == "movieFile") {
                if (preview) throw new Exception();
                string path = Data.Text(data, "path"), prepare = Data.Text(data, "prepare");
                // File paths must start with "/api/video/"; preparation is optional and, when
                // given, must start with "/api/preparar-video/".
                if (!Rules.MediaPath(path) || !path.StartsWith("/api/video/")) throw new Exception("Archivo no disponible.");
                if (prepare != "") {
                    if (!prepare.StartsWith("/api/preparar-video/")) throw new Exception();
                    await Prepare(prepare, generation);
                }
                payload = new { url = StreamUrl(path) };
            } else if (action == "tracks") {
                string path = Data.Text(data, "path");
                if (preview || !Rules.MediaPath(path) || !path.StartsWith("/api/pistas/")) throw new Exception();
                payload = await session.Request(Rules.Media, path, "GET", null);
            } else if (action == "subtitle") {
                string path = Data.Text(data, "path"), prepare = Data.Text(data, "prepare");
                // Unlike movie files, subtitles always need a preparation path, and both paths
                // must pass Rules.MediaPath.
                if (preview || !path.StartsWith("/api/subtitulo/") || !Rules.MediaPath(path) || !Rules.MediaPath(prepare) || !prepare.StartsWith("/api/preparar-subtitulo/")) throw new Exception();
                await Prepare(prepare, generation);
                payload = new { url = StreamUrl(path) };
            } else if (action == "receipt") {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Comprobante de pago|*.jpg;*.jpeg;*.png" })
                    if (dialog.ShowDialog(this) != DialogResult.OK) payload = new { cancelled = true };
                    else {
                        // Files over 20 MB and images over 60,000,000 pixels are refused before
                        // any resizing.
                        if (new FileInfo(dialog.FileName).Length > 20 * 1024 * 1024) throw new Exception("Elige una imagen de hasta 20 MB.");
                        using (Image source = Image.FromFile(dialog.FileName)) {
                            if ((long)source.Width * source.Height > 60000000) throw new Exception("La imagen es demasiado grande. Elige una copia de menor resolución.");
                            // The longest side is scaled down to 1200 at most; for example,
                            // 4000×3000 gives a scale of 0.3 and 1200×900, while smaller images
                            // keep scale 1.
                            double scale = Math.Min(1, 1200d / Math.Max(source.Width, source.Height));
                            using (Bitmap image = new Bitmap(source, (int)(source.Width * scale), (int)(source.Height * scale)))
                            using (MemoryStream output = new MemoryStream()) {
                                if (preparedReceipt != null) preparedReceipt.Dispose();
                                // A separate copy is kept for shareReceipt, since the resized
                                // image is disposed when the using block ends.
                                preparedReceipt = new Bitmap(image);
                                image.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                                payload = new { dataUrl = "data:image/png;base64," + Convert.ToBase64String(output.ToArray()), name = Path.GetFileName(dialog.FileName) };
                            }
                        }
                    }
            } else if (action == "shareReceipt") {
                string url = Data.Text(data, "url");
                // The link must pass Rules.External and point at one of the two listed hosts; the
                // receipt image goes to the clipboard before the link opens.
                if (!Rules.External(url) || !new[] { "wa.me", "api.whatsapp.com" }.Contains(new Uri(url).Host)) throw new Exception();
                if (preparedReceipt == null) throw new Exception("Selecciona primero un comprobante.");
                Clipboard.SetImage(preparedReceipt);
                OpenExternal(url);
                payload = new { ok = true };
            } else if (action == "update") {
                if (preview) throw new Exception();
                // install defaults to false, in which case only availability is reported.
                payload = await CheckUpdate(Convert.ToBoolean(data.ContainsKey("install") ? data["install"] : false));
            } else throw new Exception("Acción no disponible.");
            Send(new { response = request, ok = true, value = payload });
        } catch (Exception failure) {
            ApiFailure api = failure as ApiFailure;
            if (api != null && api.Status == 401 && session.Revoked) {
                generation++;
                streams.Clear();
                Send(new { type = "revoked", message = "Tu sesión terminó o la cuenta se abrió en otro dispositivo." });
            }
            string text = failure is HttpRequestException || failure is TaskCanceledException ? "No se pudo conectar con el servidor. Puedes abrir tus descargas con una cuenta recordada." : failure.Message;
            if (text.Length > 300) text = "No se pudo completar la operación.";
            Send(new { response = request, ok = false, error = text });
        }
    }

    /// <summary>
    /// Compares the advertised version with the running assembly's and checks that the URL lies on
    /// the public authority and matches the installer path pattern, and that the hash is 64 hex
    /// digits. With install false it only reports availability. Otherwise, after confirmation, it
    /// downloads 1 byte to 24 MiB, compares the lowercase SHA-256 hex with the advertised hash,
    /// writes the file to a uniquely named temp file, starts it and closes the window.
    /// </summary>
    private async Task<object> CheckUpdate(bool install) {
        Dictionary<string, object> data = Data.Map(await session.Request(Rules.Public, "/windows/version.json", "GET", null));
        string version = Data.Text(data, "version"), url = Data.Text(data, "url"), hash = Data.Text(data, "sha256");
        Version current = Assembly.GetExecutingAssembly().GetName().Version, latest;
        if (!Version.TryParse(version, out latest) || latest <= current) return new { available = false };
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != Rules.Public || !Rules.Match(uri.AbsolutePath, "^/windows/prilabex-\\d+\\.\\d+\\.\\d+-x64\\.exe$") || !Rules.Match(hash, "^[a-f0-9]{64}$")) throw new Exception("La actualización no es válida.");
        if (!install) return new { available = true };
        if (MessageBox.Show(this, "Actualizar aplicación", "VelleLor", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return new { cancelled = true };
        using (HttpResponseMessage response = await session.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
            long size = response.Content.Headers.ContentLength ?? 0;
            if (!response.IsSuccessStatusCode || size < 1 || size > 24 * 1024 * 1024) throw new Exception("No se pudo descargar la actualización.");
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            using (SHA256 sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != hash) throw new Exception("La descarga está incompleta. Vuelve a intentarlo.");
            string file = Path.Combine(Path.GetTempPath(), "VelleLor-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(file, bytes);
            ProcessStartInfo info = new ProcessStartInfo(file);
            info.UseShellExecute = true;
            Process.Start(info);
            Close();
            return new { ok = true };
        }
    }
}
