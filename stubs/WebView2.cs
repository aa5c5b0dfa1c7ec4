// Stand-in for Microsoft Edge WebView2 (the types of Microsoft.Web.WebView2.Core and .WinForms that MainForm
// uses), a browser engine that cannot run here. It hands the page to Debian's Chromium, started as its own
// window and driven over the Chrome DevTools Protocol: navigation, injected scripts, the page's messages (a
// Runtime binding behind window.chrome.webview), script evaluation, the virtual host folders and the
// intercepted requests (Fetch), screenshots. Chromium refuses unknown URL schemes, so the stand-in's script
// sends requests for the registered custom schemes to an https host that it intercepts, and hands them to
// WebResourceRequested under their original URI.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    /// <summary>
    /// Only All exists here; WebView2's enum also names each resource kind, such as Document, Image
    /// and Script.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2CustomSchemeRegistration
    {
        public CoreWebView2CustomSchemeRegistration(string schemeName) => SchemeName = schemeName;

        public string SchemeName { get; }
        /// <summary>
        /// TreatAsSecure, HasAuthorityComponent and AllowedOrigins are stored but never read by
        /// this stub. Unlike in WebView2, they change nothing about how the scheme behaves.
        /// </summary>
        public bool TreatAsSecure { get; set; }
        public bool HasAuthorityComponent { get; set; }
        public List<string> AllowedOrigins { get; } = new();
    }

    public sealed class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only the browser arguments and scheme registrations are kept. Language, target version
        /// and single sign-on are ignored here, whereas WebView2 applies them.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string? language, string? targetCompatibleBrowserVersion,
            bool allowSingleSignOnUsingOSPrimaryAccount, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations)
        {
            AdditionalBrowserArguments = additionalBrowserArguments ?? "";
            CustomSchemeRegistrations = customSchemeRegistrations ?? new();
        }

        public string AdditionalBrowserArguments { get; }
        public List<CoreWebView2CustomSchemeRegistration> CustomSchemeRegistrations { get; }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            UserDataFolder = userDataFolder;
            Options = options;
        }

        internal string UserDataFolder { get; }
        internal CoreWebView2EnvironmentOptions Options { get; }
        public string BrowserVersionString { get; internal set; } = "";

        /// <summary>
        /// browserExecutableFolder is ignored and no runtime is looked for. WebView2 locates its
        /// runtime there and throws if none is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options) => Task.FromResult(new CoreWebView2Environment(userDataFolder, options));

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers ?? "";
        }

        public Stream? Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        internal string Headers { get; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;

        /// <summary>
        /// Only the URI is given; WebView2's request also has its method, headers and body.
        /// </summary>
        public string Uri { get; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new CoreWebView2WebResourceRequest(uri);

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, IReadOnlyList<object>? additionalObjects)
        {
            WebMessageAsJson = json;
            AdditionalObjects = additionalObjects;
        }

        public string WebMessageAsJson { get; }
        public IReadOnlyList<object>? AdditionalObjects { get; }
    }

    /// <summary>
    /// Carries no data here; WebView2's version reports IsSuccess, WebErrorStatus and NavigationId.
    /// </summary>
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public sealed class CoreWebView2File
    {
        internal CoreWebView2File(string path) => Path = path;

        public string Path { get; }
    }

    /// <summary>
    /// Nothing in this stub reads these, so context menus, DevTools, the status bar and zoom keys
    /// are unaffected, unlike in WebView2.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private const string Binding = "__webview2Post";
        private const string SchemeHostSuffix = ".scheme.webview2";

        private readonly Process _browser;
        private readonly ClientWebSocket _socket = new();
        private readonly SynchronizationContext _ui;
        private readonly Dictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
        private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Regex> _filters = new();
        private Task _sendChain = Task.CompletedTask;
        private int _nextId;

        private CoreWebView2(CoreWebView2Environment environment, Process browser, SynchronizationContext ui)
        {
            Environment = environment;
            _browser = browser;
            _ui = ui;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>Starts Chromium with its DevTools port, attaches to its page and sets up the bridge.</summary>
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment, int width, int height)
        {
            var args = environment.Options.AdditionalBrowserArguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var portArg = args.FirstOrDefault(a => a.StartsWith("--remote-debugging-port=", StringComparison.Ordinal));
            int port;
            if (portArg != null) port = int.Parse(portArg.Substring(portArg.IndexOf('=') + 1));
            else
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                args.Add("--remote-debugging-port=" + port);
            }
            args.AddRange(new[]
            {
                "--user-data-dir=" + environment.UserDataFolder, "--no-sandbox", "--disable-gpu", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync", "--disable-quic",
                $"--window-size={width},{height}", "--app=about:blank"
            });
            var psi = new ProcessStartInfo("chromium") { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            var browser = Process.Start(psi)!;
            var core = new CoreWebView2(environment, browser, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => core.Close();
            try
            {
                using var http = new HttpClient();
                var deadline = DateTime.UtcNow.AddSeconds(60);
                string? socketUrl = null;
                while (socketUrl == null)
                {
                    try
                    {
                        var version = (JsonObject)JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/version").ConfigureAwait(false))!;
                        var browserName = version["Browser"]?.GetValue<string>() ?? "";
                        environment.BrowserVersionString = browserName.Substring(browserName.IndexOf('/') + 1);
                        var targets = (JsonArray)JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list").ConfigureAwait(false))!;
                        socketUrl = targets.OfType<JsonObject>().FirstOrDefault(t => t["type"]?.GetValue<string>() == "page")?["webSocketDebuggerUrl"]?.GetValue<string>();
                    }
                    catch (Exception) when (DateTime.UtcNow < deadline && !browser.HasExited) { }
                    if (socketUrl == null)
                    {
                        if (DateTime.UtcNow >= deadline || browser.HasExited) throw new InvalidOperationException("Chromium did not open its page.");
                        await Task.Delay(200).ConfigureAwait(false);
                    }
                }
                await core._socket.ConnectAsync(new Uri(socketUrl), CancellationToken.None).ConfigureAwait(false);
                _ = Task.Run(core.ReceiveLoop);
                await core.Send("Page.enable").ConfigureAwait(false);
                await core.Send("Runtime.enable").ConfigureAwait(false);
                await core.Send("Fetch.enable", new JsonObject { ["patterns"] = new JsonArray(new JsonObject { ["urlPattern"] = "*" }) }).ConfigureAwait(false);
                await core.Send("Runtime.addBinding", new JsonObject { ["name"] = Binding }).ConfigureAwait(false);
                var schemes = new JsonArray(environment.Options.CustomSchemeRegistrations.Select(s => (JsonNode?)JsonValue.Create(s.SchemeName)).ToArray());
                await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript.Replace("SCHEMES", schemes.ToJsonString())).ConfigureAwait(false);
                return core;
            }
            catch
            {
                core.Close();
                throw;
            }
        }

        /// <summary>
        /// The page's side of the bridge: chrome.webview's two post calls, and custom-scheme URLs sent to an https
        /// host that is intercepted.
        /// </summary>
        private const string BridgeScript = @"(function(){
var files={},next=0;window.__webview2Files=files;
function post(o){window." + Binding + @"(JSON.stringify(o));}
window.chrome=window.chrome||{};
window.chrome.webview={postMessage:function(m){post({m:m});},
postMessageWithAdditionalObjects:function(m,objs){var k=String(++next);files[k]=Array.prototype.filter.call(objs||[],function(o){return o instanceof File;});post({m:m,k:k,n:files[k].length});}};
var schemes=SCHEMES;
function map(u){if(typeof u!=='string'&&!(u instanceof URL))return u;var s=String(u);for(var i=0;i<schemes.length;i++){var p=schemes[i]+'://';if(s.indexOf(p)===0)return 'https://'+schemes[i]+'" + SchemeHostSuffix + @"/'+s.slice(p.length);}return u;}
var f=window.fetch;window.fetch=function(input,init){return f.call(this,map(input),init);};
var open=XMLHttpRequest.prototype.open;XMLHttpRequest.prototype.open=function(method,url){var a=Array.prototype.slice.call(arguments);a[1]=map(url);return open.apply(this,a);};
})();";

        internal void Close()
        {
            try { _socket.Abort(); } catch { }
            try { if (!_browser.HasExited) _browser.Kill(true); } catch { }
        }

        private Task<JsonObject> Send(string method, JsonObject? parameters = null)
        {
            var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_pending)
            {
                int id = ++_nextId;
                _pending[id] = done;
                var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() }.ToJsonString());
                // Sends are chained so they leave in the order they were asked for.
                _sendChain = _sendChain.ContinueWith(_ => _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
            }
            return done.Task;
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    var r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var obj = JsonNode.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)) as JsonObject;
                    message.SetLength(0);
                    if (obj == null) continue;
                    if (obj["id"] is JsonValue idValue)
                    {
                        TaskCompletionSource<JsonObject>? done;
                        lock (_pending)
                        {
                            int id = idValue.GetValue<int>();
                            if (_pending.TryGetValue(id, out done)) _pending.Remove(id);
                        }
                        if (obj["error"] is JsonObject error) done?.TrySetException(new InvalidOperationException(error["message"]?.GetValue<string>() ?? "DevTools error"));
                        else done?.TrySetResult(obj["result"] as JsonObject ?? new JsonObject());
                    }
                    else OnEvent(obj["method"]?.GetValue<string>() ?? "", obj["params"] as JsonObject ?? new JsonObject());
                }
            }
            catch { }
            lock (_pending)
            {
                foreach (var done in _pending.Values) done.TrySetException(new InvalidOperationException("The browser has closed."));
                _pending.Clear();
            }
        }

        private void OnEvent(string method, JsonObject p)
        {
            switch (method)
            {
                case "Page.loadEventFired":
                    _ui.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
                    break;
                case "Runtime.bindingCalled" when p["name"]?.GetValue<string>() == Binding:
                    var payload = JsonNode.Parse(p["payload"]!.GetValue<string>()) as JsonObject;
                    var json = payload?["m"]?.ToJsonString() ?? "null";
                    // Posted straight away, so the messages reach MainForm in the order the page sent them.
                    if (payload?["k"] == null) _ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json, null)), null);
                    else _ = RaiseWithFiles(json, payload["k"]!.GetValue<string>(), payload["n"]?.GetValue<int>() ?? 0);
                    break;
                case "Fetch.requestPaused":
                    _ = Task.Run(() => HandleRequest(p));
                    break;
            }
        }

        private async Task RaiseWithFiles(string json, string key, int count)
        {
            var files = new List<object>();
            for (int i = 0; i < count; i++)
            {
                try
                {
                    var found = await Send("Runtime.evaluate", new JsonObject { ["expression"] = $"window.__webview2Files[{JsonSerializer.Serialize(key)}][{i}]" }).ConfigureAwait(false);
                    var objectId = found["result"]?["objectId"]?.GetValue<string>();
                    var info = await Send("DOM.getFileInfo", new JsonObject { ["objectId"] = objectId }).ConfigureAwait(false);
                    files.Add(new CoreWebView2File(info["path"]?.GetValue<string>() ?? ""));
                }
                catch { }
            }
            _ = Send("Runtime.evaluate", new JsonObject { ["expression"] = $"delete window.__webview2Files[{JsonSerializer.Serialize(key)}]" });
            _ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json, files)), null);
        }

        private async Task HandleRequest(JsonObject p)
        {
            var requestId = p["requestId"]!.GetValue<string>();
            try
            {
                var url = new Uri(p["request"]!["url"]!.GetValue<string>());
                // A custom-scheme request comes back under its original URI.
                var original = url.Host.EndsWith(SchemeHostSuffix, StringComparison.OrdinalIgnoreCase)
                    ? url.Host.Substring(0, url.Host.Length - SchemeHostSuffix.Length) + "://" + url.PathAndQuery.TrimStart('/')
                    : url.AbsoluteUri;
                bool filtered;
                lock (_filters) filtered = _filters.Any(f => f.IsMatch(original));
                if (filtered && WebResourceRequested != null)
                {
                    var e = new CoreWebView2WebResourceRequestedEventArgs(original);
                    _ui.Send(_ => WebResourceRequested?.Invoke(this, e), null);
                    if (e.Response != null)
                    {
                        await Fulfill(requestId, e.Response).ConfigureAwait(false);
                        return;
                    }
                }
                string? folder;
                lock (_folders) _folders.TryGetValue(url.Host, out folder);
                if (folder != null)
                {
                    await Fulfill(requestId, ServeFile(folder, Uri.UnescapeDataString(url.AbsolutePath))).ConfigureAwait(false);
                    return;
                }
                await Send("Fetch.continueRequest", new JsonObject { ["requestId"] = requestId }).ConfigureAwait(false);
            }
            catch
            {
                try { await Send("Fetch.failRequest", new JsonObject { ["requestId"] = requestId, ["errorReason"] = "Failed" }).ConfigureAwait(false); } catch { }
            }
        }

        private static CoreWebView2WebResourceResponse ServeFile(string folder, string path)
        {
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file))
                return new CoreWebView2WebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
            var type = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".html" => "text/html; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".json" => "application/json",
                ".wav" => "audio/wav",
                ".png" => "image/png",
                ".svg" => "image/svg+xml",
                _ => "application/octet-stream"
            };
            return new CoreWebView2WebResourceResponse(File.OpenRead(file), 200, "OK", $"Content-Type: {type}\r\nAccess-Control-Allow-Origin: *");
        }

        private async Task Fulfill(string requestId, CoreWebView2WebResourceResponse response)
        {
            var body = new MemoryStream();
            using (response.Content) response.Content?.CopyTo(body);
            var headers = new JsonArray();
            foreach (var line in response.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers.Add(new JsonObject { ["name"] = line.Substring(0, colon).Trim(), ["value"] = line.Substring(colon + 1).Trim() });
            }
            await Send("Fetch.fulfillRequest", new JsonObject
            {
                ["requestId"] = requestId,
                ["responseCode"] = response.StatusCode,
                ["responsePhrase"] = response.ReasonPhrase,
                ["responseHeaders"] = headers,
                ["body"] = Convert.ToBase64String(body.GetBuffer(), 0, (int)body.Length)
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// A DevTools error is dropped here, where WebView2's Navigate throws on an invalid URI.
        /// </summary>
        public void Navigate(string uri) => _ = Send("Page.navigate", new JsonObject { ["url"] = uri });

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var r = await Send("Page.addScriptToEvaluateOnNewDocument", new JsonObject { ["source"] = javaScript }).ConfigureAwait(false);
            return r["identifier"]?.GetValue<string>() ?? "";
        }

        /// <summary>
        /// The result as JSON, "null" for undefined or a thrown error, as WebView2 answers.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Send("Runtime.evaluate", new JsonObject { ["expression"] = javaScript, ["returnByValue"] = true }).ConfigureAwait(false);
            if (r["exceptionDetails"] != null || r["result"] is not JsonObject result || !result.ContainsKey("value")) return "null";
            return result["value"]?.ToJsonString() ?? "null";
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var r = await Send("Page.captureScreenshot", new JsonObject { ["format"] = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" }).ConfigureAwait(false);
            var bytes = Convert.FromBase64String(r["data"]?.GetValue<string>() ?? "");
            await imageStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        /// <summary>
        /// accessKind is ignored, so each mapping serves files as Allow would, with
        /// Access-Control-Allow-Origin: *. WebView2 enforces Deny and DenyCors.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            lock (_folders) _folders[hostName] = folderPath;
        }

        /// <summary>
        /// A URI pattern where * stands for any run of characters.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            // resourceContext is ignored and each pattern applies to every request; WebView2 also
            // filters by context.
            lock (_filters) _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>
        /// Stored only; the page's zoom never changes, unlike in WebView2.
        /// </summary>
        public double ZoomFactor { get; set; } = 1;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = await CoreWebView2.StartAsync(environment, Math.Max(Width, 800), Math.Max(Height, 600));
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
