// Stand-in for the WebView2 control, built instead of the Microsoft.Web.WebView2 package off
// Windows, where neither the Edge runtime nor the real WinForms control works. It renders nothing:
// standard input and output play the page's part, so the program's jobs can be run by hand and by
// tests. Input lines:
//   {...}                      a web message from the current page (WebMessageReceived)
//   GET <url> [<Range value>]  a request of the page's media element, through WebResourceRequested
//   navigate <url>             the page navigating, through NavigationStarting
//   fullscreen on|off          the page's video entering or leaving full screen
// End of input closes the window. Every PostWebMessageAsJson, navigation and GET answer is one
// line of standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }

        /// <summary>
        /// This completes at once and builds the core synchronously, unlike the real control, which
        /// finishes initialising only after the browser process has started.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            }
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment {
        /// <summary>
        /// Both folder arguments are ignored here, while the real method uses them to locate the
        /// browser and its user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase, Headers;
    }

    /// <summary>
    /// These settings are only stored and change nothing, unlike the real settings, which change
    /// the browser's behaviour.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public class CoreWebView2Deferral {
        internal readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        public void Complete() { Done.Set(); }
    }

    public class CoreWebView2HttpRequestHeaders {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string name) { return Values.ContainsKey(name); }
        public string GetHeader(string name) { return Values[name]; }
    }

    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        internal CoreWebView2Deferral Deferral;
        public CoreWebView2WebResourceRequest Request { get; } = new CoreWebView2WebResourceRequest();
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2 {
        private readonly Control host;
        private readonly List<Regex> filters = new List<Regex>();
        private readonly object output = new object();
        private string source = "";
        private Thread reader;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        // Only a real page opens windows, asks for permissions or starts downloads.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        internal CoreWebView2(Control host, CoreWebView2Environment environment) {
            this.host = host;
            Environment = environment;
        }

        /// <summary>
        /// The context argument is ignored, so every resource kind matches, whereas the real filter
        /// also restricts by resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
        }

        public void PostWebMessageAsJson(string json) {
            Print(json);
        }

        // Called on the UI thread. The page is loaded on a worker thread, as its requests would be.
        public void Navigate(string uri) {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) {
                Print(Data.Json.Serialize(new { navigation = uri, cancelled = true }));
                return;
            }
            source = uri;
            Task.Run(() => {
                CoreWebView2WebResourceResponse page = Fetch(uri, null);
                if (page != null && page.Content != null) page.Content.Dispose();
                Print(Data.Json.Serialize(new { navigation = uri, cancelled = false, status = page == null ? 0 : page.StatusCode }));
                if (reader == null) {
                    reader = new Thread(Read) { IsBackground = true };
                    reader.Start();
                }
            });
        }

        private void Print(string line) {
            lock (output) {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private void OnUi(Action action) {
            host.BeginInvoke(action);
        }

        // Raises WebResourceRequested on the UI thread for a URL that a filter matches, and waits
        // for the handler's deferral. Returns null when no filter matches.
        private CoreWebView2WebResourceResponse Fetch(string uri, string range) {
            if (!filters.Any(filter => filter.IsMatch(uri))) return null;
            var args = new CoreWebView2WebResourceRequestedEventArgs();
            args.Request.Uri = uri;
            if (range != null) args.Request.Headers.Values["Range"] = range;
            using (var raised = new ManualResetEventSlim()) {
                OnUi(() => {
                    WebResourceRequested?.Invoke(this, args);
                    raised.Set();
                });
                raised.Wait();
            }
            // A handler that took no deferral has answered already.
            if (args.Deferral != null) args.Deferral.Done.Wait();
            return args.Response;
        }

        private void Get(string uri, string range) {
            CoreWebView2WebResourceResponse response = Fetch(uri, range);
            if (response == null) {
                Print(Data.Json.Serialize(new { url = uri, status = 0 }));
                return;
            }
            var headers = new Dictionary<string, string>();
            foreach (string line in (response.Headers ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            long length = 0;
            string hash = "";
            try {
                using (Stream body = response.Content ?? new MemoryStream())
                using (SHA256 sha = SHA256.Create()) {
                    byte[] buffer = new byte[81920];
                    int bytes;
                    while ((bytes = body.Read(buffer, 0, buffer.Length)) > 0) {
                        sha.TransformBlock(buffer, 0, bytes, null, 0);
                        length += bytes;
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                }
            } catch (Exception failure) {
                // The media element sees a broken body as an error, not as a shorter file.
                Print(Data.Json.Serialize(new { url = uri, status = response.StatusCode, reason = response.ReasonPhrase, headers, error = failure.Message }));
                return;
            }
            Print(Data.Json.Serialize(new { url = uri, status = response.StatusCode, reason = response.ReasonPhrase, headers, length, sha256 = hash }));
        }

        private void Read() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                line = line.Trim();
                if (line.StartsWith("{")) {
                    var args = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = line };
                    OnUi(() => WebMessageReceived?.Invoke(this, args));
                } else if (line.StartsWith("GET ")) {
                    string[] parts = line.Split(new[] { ' ' }, 3);
                    Get(parts[1], parts.Length > 2 ? parts[2] : null);
                } else if (line.StartsWith("navigate ")) {
                    string uri = line.Substring(9).Trim();
                    OnUi(() => Navigate(uri));
                } else if (line == "fullscreen on" || line == "fullscreen off") {
                    bool value = line == "fullscreen on";
                    OnUi(() => {
                        ContainsFullScreenElement = value;
                        ContainsFullScreenElementChanged?.Invoke(this, null);
                    });
                }
            }
            OnUi(() => host.FindForm()?.Close());
        }
    }
}
