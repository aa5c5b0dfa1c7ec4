/*
 * Hosts the app's one window: a WebView2 page that draws the whole interface, and the native side
 * that the page drives through JSON messages, each naming an action. HandleWebMessage turns each
 * action into native work, and results, progress and errors go back to the page as calls to named
 * window functions made through Call. Long jobs (import, stem separation, beat analysis and
 * warping, DJ edits, encoding) run on pool threads. They start Python worker scripts, read JSON
 * lines from the workers' standard output, then move finished audio into the Library and register
 * it on the UI thread. The shared flags _busyNative, _backgroundJob and _cancelled, plus _process
 * guarded by _procLock, keep jobs from overlapping, let a background job be stopped or promoted,
 * and let cancel kill the running worker. Exports arrive from the page as base64 chunks written to
 * a temporary file and are then moved or encoded to the chosen destination; saves run one after
 * another on a task chain that closing waits for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.Wave;

namespace SleeveDiscoPrep;

/// <summary>
/// The main window and the native end of the page bridge; nearly all of its state is read and
/// changed on the UI thread, apart from the volatile flags and the values guarded by _procLock and
/// _saveLock.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>
    /// Window attribute id passed to DwmSetWindowAttribute by ApplyDarkTitleBar; a value of 1 asks
    /// for a dark title bar and 0 for a light one.
    /// </summary>
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>
    /// Native call into the desktop window manager, used only by ApplyDarkTitleBar.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    /// <summary>
    /// Native call used by UpdateActivity to tell Windows whether the system must stay awake.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint SetThreadExecutionState(uint esFlags);
    /// <summary>
    /// ES_CONTINUOUS on its own clears an earlier keep-awake request for this thread; combined with
    /// ES_SYSTEM_REQUIRED it keeps the system from sleeping until the next call changes it.
    /// </summary>
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1;

    /// <summary>
    /// Extensions accepted for dropped or imported tracks; the comparer ignores case, so ".MP3" and
    /// ".mp3" both match. The drag-enter, form drop and page drop checks all consult this set.
    /// </summary>
    static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".wave", ".aif", ".aiff", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".caf", ".wma"
    };

    /// <summary>
    /// Raw command-line arguments; every test and QA switch below is looked up here by position.
    /// </summary>
    readonly string[] _args;
    /// <summary>
    /// The browser control fills the whole form, so the page is the entire user interface.
    /// </summary>
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Library registry and session store; its Registry is updated on the UI thread after jobs
    /// finish.
    /// </summary>
    readonly LibraryManager _lib = new();
    /// <summary>
    /// Native audio output fed with base64 blocks the page sends in outputAudio messages.
    /// </summary>
    readonly AppAudioOutput _appOutput = new();
    /// <summary>
    /// Created only outside test runs; when the system audio route changes it pushes the current
    /// device list to the page.
    /// </summary>
    AudioRouteWatcher? _audioWatcher;
    /// <summary>
    /// Manages the optional larger separation model: its download, removal, state and install
    /// check.
    /// </summary>
    readonly BestModelManager _best = new();
    /// <summary>
    /// Polls every 4000 ms for a finished VirtualDJ session through CheckVirtualDjExit.
    /// </summary>
    readonly System.Windows.Forms.Timer _vdjTimer = new() { Interval = 4000 };
    /// <summary>
    /// Guard flags for CheckVirtualDjExit and FlushVirtualDj; each is set to 1 with
    /// Interlocked.Exchange, so a second check or flush started while one is still running returns
    /// at once.
    /// </summary>
    int _vdjChecking, _vdjFlushing;
    /// <summary>
    /// Appends a timestamped line to win-native.log beside the first test report path given;
    /// outside test runs no path exists and nothing is written, and any write error is swallowed.
    /// </summary>
    void TestLog(string msg)
    {
        string? report = DiscoTestPath ?? SmokePath ?? UiReportPath;
        if (report == null) return;
        try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(report)!, "win-native.log"), $"{DateTime.UtcNow:HH:mm:ss.fff} {msg}\n"); } catch { }
    }
    /// <summary>
    /// Finds the first occurrence of the flag and returns the argument offset places after it. For
    /// "--disco-test a.wav r.json", offset 1 gives a.wav and offset 2 gives r.json; null when the
    /// flag is absent or too few arguments follow it.
    /// </summary>
    string? ArgValue(string flag, int offset = 1)
    {
        int i = Array.IndexOf(_args, flag);
        return i >= 0 && _args.Length > i + offset ? _args[i + offset] : null;
    }
    /// <summary>
    /// True when the flag appears anywhere in the arguments, whatever follows it.
    /// </summary>
    bool HasFlag(string flag) => Array.IndexOf(_args, flag) >= 0;
    string? SmokePath => ArgValue("--smoke-test");
    /// <summary>
    /// The disco test takes two values, a track and then a report path; this reads the report path,
    /// while HandleReady reads the track with offset 1.
    /// </summary>
    string? DiscoTestPath => ArgValue("--disco-test", 2);
    /// <summary>
    /// Same two-value layout as the disco test: track first, report path second.
    /// </summary>
    string? PipelinePath => ArgValue("--pipeline-test", 2);
    string? RecoveryTestPath => ArgValue("--recovery-test");
    string? UiReportPath => ArgValue("--ui-report");
    string? ScreenshotDir => ArgValue("--screenshot");
    string? CdpPort => ArgValue("--cdp-port");
    string? ExportDirOverride => ArgValue("--export-dir");
    /// <summary>
    /// Name of the credential slot used with CredentialStore for the cloud API key; SendSettings,
    /// SaveSettings, StartSeparation and the smoke-test report all use it.
    /// </summary>
    string KeyService
    {
        get
        {
            // Test runs keep their stored key apart, one slot per process.
            bool isTest = SmokePath != null || DiscoTestPath != null;
            // Smoke and disco test runs append the process id, so a test writes and deletes its
            // own slot and never touches the stored key of a normal run.
            return "com.meldara.discoprep.mvsep" + (isTest ? $".test.{Environment.ProcessId}" : "");
        }
    }

    /// <summary>
    /// Guards _process and the switch of _backgroundJob in PromoteBackgroundJob, so a worker's
    /// priority is set against a consistent view of both.
    /// </summary>
    readonly object _procLock = new();
    /// <summary>
    /// Guards _saveChain, which the pool thread in EnqueueSave and the closing handler both touch.
    /// </summary>
    readonly object _saveLock = new();
    /// <summary>
    /// Tail of a chain of session saves; each new save is attached as a continuation, so saves run
    /// one after another, and closing awaits the tail before quitting.
    /// </summary>
    Task _saveChain = Task.CompletedTask;
    /// <summary>
    /// The one worker process being tracked; set by StartWorkerProcess and cleared by
    /// ClearActiveProcess, and the target of KillActiveProcess.
    /// </summary>
    Process? _process;
    /// <summary>
    /// Silence limit for watched workers, from DISCO_PREP_WATCHDOG_SECONDS when that parses as a
    /// positive integer, otherwise 900 seconds. "60" gives 60 s; "0", "-5" or "abc" fall back to
    /// 900.
    /// </summary>
    static readonly TimeSpan WorkerSilentLimit =
        TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("DISCO_PREP_WATCHDOG_SECONDS"), out int s) && s > 0 ? s : 900);
    // Each chunk a worker writes is proof of life.
    long _workerLastOutput;
    /// <summary>
    /// StartWorkerProcess resets this for each new worker; the job threads read it after exit to
    /// tell a watchdog kill from a normal crash.
    /// </summary>
    volatile bool _workerStuck; // the watchdog killed this worker
    /// <summary>
    /// Counts page error reports; only the first 20 are logged, to keep the log from filling up.
    /// </summary>
    int _jsErrorsLogged;
    /// <summary>
    /// Set by the cancel message, by YieldBackgroundAsync and by closing; worker threads check it
    /// between steps and after the worker exits.
    /// </summary>
    volatile bool _cancelled;
    /// <summary>
    /// True while the running job was started in the background; such a job runs at Idle priority
    /// and may be stopped by imports, drops, loads and exports, or promoted by jobPriority.
    /// </summary>
    volatile bool _backgroundJob;
    /// <summary>
    /// New background jobs are refused until this time; YieldBackgroundAsync and HandleExportChosen
    /// push it 20 seconds ahead.
    /// </summary>
    DateTime _backgroundHoldUntil;
    /// <summary>
    /// _busyNative marks a job in progress, _nativePlaying mirrors page playback for
    /// UpdateActivity, _quitPending marks shutdown under way, _allowClose lets the next Close
    /// through, and _vdjWasRunning remembers the last VirtualDJ process check.
    /// </summary>
    bool _busyNative, _nativePlaying, _quitPending, _allowClose, _vdjWasRunning;
    /// <summary>
    /// Target format of the current export; "wav" with no options means the chunks are the final
    /// file.
    /// </summary>
    string _exportFormat = "wav";
    /// <summary>
    /// JSON text of the page's export options; when set, even a wav export goes through the
    /// encoder.
    /// </summary>
    string _exportOptions;
    /// <summary>
    /// Stem list from the separation worker's "complete" line; StartSeparation snapshots it after
    /// the worker exits.
    /// </summary>
    List<Dictionary<string, object>> _pendingStems = new();
    /// <summary>
    /// Partial stems produced while a background job runs, kept with their job token until
    /// PromoteBackgroundJob hands them to the page.
    /// </summary>
    readonly List<(JsonObject Chunk, string Token)> _heldBackgroundPartialChunks = new();
    /// <summary>
    /// Job id of the running separation; stemAudio files arriving while it is null are deleted
    /// instead of kept.
    /// </summary>
    string _preparedStemToken;
    /// <summary>
    /// Error text of the current separation: the worker's own "error" line, or else the captured
    /// stderr.
    /// </summary>
    string _stderrText = "";
    /// <summary>
    /// Temporary file receiving export chunks; non-null means an export is open, which blocks
    /// drops, background jobs and new exports.
    /// </summary>
    FileStream _exportStream;
    /// <summary>
    /// Paths of the temporary export file and its final destination; the destination stays set
    /// during encoding, so BackgroundAllowed stays false until the export ends.
    /// </summary>
    string _exportTemp, _exportDestination;

    public MainForm(string[] args)
    {
        _args = args;
        // The registry is loaded before anything else, because later handlers check ids against
        // it.
        _lib.LoadRegistry();
        // The virtual test output device is allowed only under the smoke test.
        _appOutput.AllowVirtualTestDevice = SmokePath != null;
        Text = "Sleeve Disco Prep";
        Size = new Size(1430, 850);
        MinimumSize = new Size(1120, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 20, 22);
        AllowDrop = true;
        // The icon is optional; a missing or unreadable file leaves the default icon.
        var ico = Path.Combine(Paths.AppDir, "SleeveDiscoPrep.ico");
        if (File.Exists(ico)) { try { Icon = new Icon(ico); } catch { } }
        Controls.Add(_web);
        ApplyDarkTitleBar(true);
        // The browser starts once the form loads, since WebView2 needs a window handle.
        Load += async (_, _) => await InitWebViewAsync();
        // The graphics card check runs its Python script with the same start settings as every
        // other worker.
        GraphicsCard.Start((script, scriptArgs) => CreatePythonStartInfo(script, scriptArgs));
        FormClosing += OnFormClosing;
        DragEnter += OnFormDragEnter;
        DragDrop += OnFormDragDrop;
        // The timer callback runs on the UI thread and only starts a background check.
        _vdjTimer.Tick += (_, _) => CheckVirtualDjExit();
        _vdjTimer.Start();
        // The route watcher's callback may fire on any thread, so it marshals to the UI thread and
        // skips the update if the page is not ready yet.
        if (!Paths.IsTestRun)
            _audioWatcher = new AudioRouteWatcher(() => RunOnUi(delegate
            {
                if (_web.CoreWebView2 != null) Call("audioRouteChanged", _appOutput.OutputDevices());
            }));
    }

    void ApplyDarkTitleBar(bool dark)
    {
        // Requires the window handle; any failure of the native call is swallowed, so the title
        // bar keeps its current look.
        try
        {
            int v = dark ? 1 : 0;
            DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, 4);
        }
        catch { }
    }

    // Keep the PC awake whenever a job is running or audio is actually playing.
    void UpdateActivity()
    {
        // This call sits after the places that change _busyNative or _nativePlaying, so the
        // keep-awake request follows them; a failure of the native call is ignored.
        try { SetThreadExecutionState(_busyNative || _nativePlaying ? (ES_CONTINUOUS | ES_SYSTEM_REQUIRED) : ES_CONTINUOUS); } catch { }
    }

    async Task InitWebViewAsync()
    {
        try
        {
            // Browser profile data lives under the app's Support folder rather than next to the
            // executable.
            string userData = Path.Combine(Paths.Support, "WebView2");
            Directory.CreateDirectory(userData);
            // audioasset:// URLs are an opaque origin, so each one carries its own CORS header.
            var audioScheme = new CoreWebView2CustomSchemeRegistration("audioasset")
            {
                TreatAsSecure = true,
                HasAuthorityComponent = true,
                AllowedOrigins = { "*" }
            };
            // Lets the page start audio without a click first.
            string browserArgs = "--autoplay-policy=no-user-gesture-required";
            // A remote debugging port is added only when --cdp-port parses as a number from 1025
            // to 65535; anything else is ignored.
            if (!string.IsNullOrEmpty(CdpPort) && int.TryParse(CdpPort, out int port)
                && port > 1024 && port < 65536)
            {
                browserArgs += $" --remote-debugging-port={port}";
            }
            // Only the browser arguments and the audioasset scheme registration are set; the other
            // environment options stay null or false.
            var environmentOptions = new CoreWebView2EnvironmentOptions(
                browserArgs, null, null, false,
                new List<CoreWebView2CustomSchemeRegistration> { audioScheme });
            // Creating the environment fails when the WebView2 runtime is missing or blocked,
            // which lands in the catch below.
            var environment = await CoreWebView2Environment.CreateAsync(null, userData, environmentOptions);
            await _web.EnsureCoreWebView2Async(environment);
            var core = _web.CoreWebView2;
            // Context menus, the status bar and zoom are turned off; dev tools appear only with
            // --devtools.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = HasFlag("--devtools");
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.SetVirtualHostNameToFolderMapping("appassets.sleeve", Paths.ResourcesDir, CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping("audiofiles.sleeve", Paths.Library, CoreWebView2HostResourceAccessKind.Allow);
            // Every audioasset request, in any resource context, is routed to
            // OnAudioAssetRequested.
            core.AddWebResourceRequestedFilter("audioasset://*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnAudioAssetRequested;
            // Runs before any page script: marks the platform, gives the page a
            // window.webkit.messageHandlers.bridge.postMessage that forwards to
            // chrome.webview.postMessage, and reports uncaught errors and unhandled promise
            // rejections as jsError messages cut to 600 characters.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.sleevePlatform='windows';window.meldaRaHost='https://audiofiles.sleeve';window.webkit={messageHandlers:{bridge:{postMessage:m=>window.chrome.webview.postMessage(m)}}};(function(){function s(t){try{window.chrome.webview.postMessage({action:'jsError',text:String(t).slice(0,600)});}catch(e){}}window.addEventListener('error',function(e){s((e.message||'error')+' at '+(e.filename||'')+':'+(e.lineno||0)+':'+(e.colno||0));});window.addEventListener('unhandledrejection',function(e){var r=e.reason;s('promise: '+(r&&r.stack?r.stack:r));});})();");
            AppLog.Write("WebView2 " + core.Environment.BrowserVersionString + " ready");
            // All page-to-native messages arrive here after navigation starts.
            core.WebMessageReceived += OnWebMessageReceived;
            // Each completed navigation retries writing pending VirtualDJ metadata.
            core.NavigationCompleted += (_, _) => FlushVirtualDj();
            core.Navigate("https://appassets.sleeve/index.html");
        }
        catch (Exception ex)
        {
            // Startup failure is logged and explained, then the window closes.
            AppLog.Write("WebView2 could not start: " + ex);
            MessageBox.Show(
                "Sleeve Disco Prep could not start Microsoft Edge WebView2.\n\n" + ex.Message +
                "\n\nFix: install the 64-bit Microsoft Edge WebView2 Runtime (https://go.microsoft.com/fwlink/p/?LinkId=2124703), " +
                "or allow Sleeve Disco Prep in your antivirus (for example F-Secure or Defender) if it blocked the app.",
                "Sleeve Disco Prep", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Set first so OnFormClosing lets this Close through without its shutdown sequence.
            _allowClose = true;
            Close();
        }
    }

    void OnAudioAssetRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            var uri = new Uri(e.Request.Uri);
            string id = uri.AbsolutePath.Trim('/');
            // A host other than "input" or an id Paths.ValidId rejects gets 400, so requests can't
            // name files outside the Library.
            if (!string.Equals(uri.Host, "input", StringComparison.OrdinalIgnoreCase) || !Paths.ValidId(id))
            {
                // Every response carries the CORS header, since these URLs have an opaque origin.
                e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 400, "Bad Request", "Access-Control-Allow-Origin: *");
                return;
            }
            // Only <id>.wav files in the Library can be served.
            string path = Path.Combine(Paths.Library, id + ".wav");
            if (!File.Exists(path))
            {
                e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
                return;
            }
            // Read-only with shared read access, a 256 KiB buffer and a sequential-scan hint.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 262144, FileOptions.SequentialScan);
            // A requested byte range is sliced into memory.
            if (TryReadAudioRange(uri, out long start, out long end))
            {
                using (stream)
                {
                    // Clamping keeps the slice inside the file. For a 1000-byte file,
                    // start=900&end=5000 reads bytes 900 to 1000 (100 bytes); start=-5 becomes 0;
                    // an end before the start gives an empty slice.
                    start = Math.Clamp(start, 0, stream.Length);
                    end = Math.Clamp(end, start, stream.Length);
                    // The checked cast throws for a slice over int.MaxValue bytes, which the catch
                    // turns into a 500.
                    int count = checked((int)(end - start));
                    stream.Position = start;
                    var data = new byte[count];
                    // ReadExactly throws if fewer bytes arrive than requested, so a short read
                    // also becomes a 500.
                    stream.ReadExactly(data);
                    // The slice is answered with status 200 and a Content-Length equal to the
                    // slice size; the file stream is closed when the using block ends.
                    e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(data, false), 200, "OK",
                        $"Content-Type: audio/wav\r\nAccess-Control-Allow-Origin: *\r\nContent-Length: {count}");
                }
                return;
            }
            // Without a valid range, the whole file stream is handed to the response and not
            // disposed here.
            string responseHeaders = $"Content-Type: audio/wav\r\nAccess-Control-Allow-Origin: *\r\nContent-Length: {stream.Length}";
            e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, "OK", responseHeaders);
        }
        catch
        {
            // Any failure while opening or reading becomes a 500 with the CORS header.
            e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 500, "Error", "Access-Control-Allow-Origin: *");
        }
    }

    static bool TryReadAudioRange(Uri uri, out long start, out long end)
    {
        // Outputs are zeroed first, so a false result leaves start and end at 0.
        start = end = 0;
        var parts = uri.Query.TrimStart('?').Split('&');
        // The query must be exactly two parts, start= then end=, both integers.
        // "?start=0&end=4096" gives 0 and 4096; "?end=4096&start=0", a third parameter or
        // "start=abc" all return false, and the whole file is served.
        return parts.Length == 2 && parts[0].StartsWith("start=", StringComparison.Ordinal)
            && parts[1].StartsWith("end=", StringComparison.Ordinal)
            && long.TryParse(parts[0].AsSpan(6), out start) && long.TryParse(parts[1].AsSpan(4), out end);
    }

    void OnFormDragEnter(object sender, DragEventArgs e)
    {
        // A drop is offered only when no foreground job and no export is running, and exactly one
        // file with a known audio extension is dragged.
        if ((!_busyNative || _backgroundJob) && _exportStream == null && e.Data?.GetDataPresent(DataFormats.FileDrop) == true
            && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length == 1
            && AudioExtensions.Contains(Path.GetExtension(files[0])))
        {
            e.Effect = DragDropEffects.Copy;
            // Tells the page to show its drop highlight; OnFormDragDrop turns it off again.
            Call("nativeDropHover", true);
        }
        else e.Effect = DragDropEffects.None;
    }

    void OnFormDragDrop(object sender, DragEventArgs e)
    {
        // The highlight is cleared first, whatever happens to the drop.
        Call("nativeDropHover", false);
        // A foreground job blocks the drop; a background job instead gets stopped through
        // YieldBackgroundAsync.
        if (_busyNative && !_backgroundJob) { Call("importBusyNotice"); return; }
        var data = e.Data?.GetData(DataFormats.FileDrop);
        // Non-file drops and empty lists are ignored without a message.
        if (data is not string[] files || files.Length == 0) return;
        // Several files, or one file with an unknown extension, get a message instead of an
        // import.
        if (files.Length != 1) Fail("Drop one track at a time.");
        else if (!AudioExtensions.Contains(Path.GetExtension(files[0]))) Fail("Please drop a supported audio file.");
        else YieldBackgroundAsync(() => ImportSource(files[0]));
    }

    void RunOnUi(Action action)
    {
        // After the form is disposed, queued work from worker threads is dropped.
        if (IsDisposed) return;
        // Off the UI thread the action is queued with BeginInvoke and runs later; on the UI thread
        // it runs at once.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    void Call(string function, params object[] values)
    {
        // Arguments are passed to the page as JSON.
        var args = string.Join(",", values.Select(v => v is JsonNode n ? n.ToJsonString() : Paths.JsonText(v)));
        // Arguments are serialized on the calling thread, but the script runs on the UI thread,
        // and its result is discarded.
        RunOnUi(() =>
        {
            // Calls made before the browser is ready are dropped.
            if (_web.CoreWebView2 == null) return;
            _ = _web.CoreWebView2.ExecuteScriptAsync($"void window.{function}({args});");
        });
    }

    void Eval(string script) => RunOnUi(() =>
    {
        // Runs raw script text without waiting for or reading the result.
        if (_web.CoreWebView2 != null) _ = _web.CoreWebView2.ExecuteScriptAsync(script);
    });

    void Fail(string text)
    {
        // Every message shown to the user is also written to the app log.
        AppLog.Write("message shown: " + text);
        Call("nativeError", text);
    }

    async Task<string> EvalAsync(string script)
    {
        // Reads CoreWebView2 directly without RunOnUi, so callers must already be on the UI
        // thread; returns null before the browser is ready.
        if (_web.CoreWebView2 == null) return null;
        // The result is JSON text, so a string returned by the page arrives quoted and callers
        // deserialize it.
        return await _web.CoreWebView2.ExecuteScriptAsync(script);
    }

    void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject m;
        // Malformed JSON or a non-object message is dropped silently.
        try { m = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; } catch { return; }
        if (m == null) return;
        string action = m["action"]?.GetValue<string>();
        if (string.IsNullOrEmpty(action)) return;
        // Frequent messages (audio blocks, test progress, drop-zone updates) are left out of the
        // test log.
        if (action != "outputAudio" && action != "testProgress" && action != "dropZone")
            TestLog($"MSG {action} busy={_busyNative} proc={_process != null}");
        // Any exception from a handler is logged for tests and shown to the user, so one bad
        // message can't break the bridge.
        try { HandleWebMessage(action, m, e); }
        catch (Exception ex) { TestLog($"MSG_ERROR {action}: {ex}"); Fail(ex.Message); }
    }

    // The web bridge sends numbers that arrive as Double or Int64 (or occasionally as
    // strings). Accept any numeric node, fall back to null.
    static double? ReadDouble(JsonNode n)
    {
        // Non-value nodes such as arrays or objects give null. "128.5" as a string parses with the
        // invariant culture to 128.5; true gives null.
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<double>(out double d)) return d;
        if (v.TryGetValue<long>(out long l)) return l;
        if (v.TryGetValue<string>(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
        return null;
    }
    /// <summary>
    /// Unlike ReadDouble, strings are not parsed and give null.
    /// </summary>
    static int? ReadInt(JsonNode n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<int>(out int i)) return i;
        if (v.TryGetValue<long>(out long l)) return (int)l;
        // Doubles are rounded with Math.Round's default banker's rounding: 3.6 gives 4, 2.5 gives
        // 2, 3.5 gives 4.
        if (v.TryGetValue<double>(out double d)) return (int)Math.Round(d);
        return null;
    }

    /// <summary>
    /// Runs on the UI thread, where WebView2 raises message events. Most cases read their fields
    /// with null-tolerant access and do nothing when a required field is missing; unknown actions
    /// fall through the switch.
    /// </summary>
    void HandleWebMessage(string action, JsonObject m, CoreWebView2WebMessageReceivedEventArgs e)
    {
        switch (action)
        {
            case "playback":
                // A missing flag counts as stopped, which lets the PC sleep again once no job is
                // running.
                _nativePlaying = m["playing"]?.GetValue<bool>() ?? false;
                UpdateActivity();
                break;
            case "testProgress":
                // Harness-only progress markers.
                string tp = SmokePath ?? DiscoTestPath ?? UiReportPath;
                if (tp != null) { try { Paths.AtomicWrite(tp + ".progress.json", m.ToJsonString()); } catch { } }
                break;
            case "settings":
                SendSettings();
                break;
            case "saveSettings":
                SaveSettings(m);
                break;
            case "bestModel":
                HandleBestModel(m);
                break;
            case "bestOffer":
                HandleBestOffer(m["answer"]?.GetValue<string>() ?? "later");
                break;
            case "settingsLink":
                OpenSettingsLink(m["kind"]?.GetValue<string>() ?? "");
                break;
            case "trialWelcomeDismiss":
                TrialState.MarkWelcomeSeen();
                SendTrialState();
                break;
            case "outputStats":
                // Output statistics are answered only under the smoke test or with a debugging
                // port.
                if (SmokePath != null || CdpPort != null)
                    Call("receiveOutputStats", _appOutput.Stats());
                break;
            case "startOutput":
                try
                {
                    // Silent test output needs both the smoke test and the message's testSilence
                    // flag.
                    _appOutput.SilenceForTest = SmokePath != null && m["testSilence"]?.GetValue<bool>() == true;
                    // The device comes from saved settings on every start, so a device change in
                    // Settings takes effect on the next start.
                    _appOutput.DeviceUid = AppSettings().GetValueOrDefault("outputUID")?.ToString() ?? "";
                    var buf = m["bufferFrames"] as JsonValue;
                    // Sample rate defaults to 44100 and buffer size to 2048 frames when absent; a
                    // buffer value that doesn't read as an int also falls back to 2048.
                    _appOutput.Start(m["token"]?.GetValue<string>() ?? "", m["sampleRate"]?.GetValue<double>() ?? 44100, buf != null && buf.TryGetValue(out int f) ? f : 2048);
                }
                catch (Exception ex) { Call("outputError", ex.Message); }
                break;
            case "outputAudio":
                string base64 = m["base64"]?.GetValue<string>();
                // Blocks of 180000 base64 characters or more, or empty ones, are ignored.
                if (!string.IsNullOrEmpty(base64) && base64.Length < 180000)
                {
                    // The token lets the output tie this block to the stream it started; a bad
                    // block stops output and reports the error.
                    try { _appOutput.Append(Convert.FromBase64String(base64), m["token"]?.GetValue<string>() ?? ""); }
                    catch (Exception ex) { _appOutput.Stop(); Call("outputError", ex.Message); }
                }
                break;
            case "stopOutput":
                // A fade is used only when fade is exactly true.
                if (m["fade"]?.GetValue<bool>() == true) _appOutput.FadeStop(); else _appOutput.Stop();
                break;
            case "theme":
                // Any theme other than "light", including a missing one, gives a dark title bar.
                ApplyDarkTitleBar((m["theme"]?.GetValue<string>() ?? "dark") != "light");
                break;
            case "ready":
                HandleReady();
                break;
            case "testExportInfo":
                // Export measurements are produced only for the disco test.
                if (DiscoTestPath != null)
                {
                    try { SendTestExportInfo(DiscoTestPath, m["reference"]?.GetValue<string>()); }
                    catch (Exception ex) { Fail(ex.Message); }
                }
                break;
            case "testExport":
                // Format and options are recorded even outside tests, for the finish step to use.
                _exportFormat = m["format"]?.GetValue<string>() ?? "wav";
                _exportOptions = m["options"]?.ToJsonString();
                string smokeExport = SmokePath ?? DiscoTestPath;
                // Under the smoke or disco test the export goes straight to export-smoke.<format>
                // beside the report, through a .partial temporary file, without a save dialog.
                if (smokeExport != null)
                {
                    string destination = Path.Combine(Path.GetDirectoryName(smokeExport)!, "export-smoke." + _exportFormat);
                    string temp = destination + ".partial";
                    _exportStream = File.Create(temp);
                    _exportTemp = temp;
                    _exportDestination = destination;
                }
                break;
            case "testReport":
                // Only the smoke test may report; it first deletes its own test key and fixture
                // audio, then writes the report and quits.
                if (SmokePath == null) break;
                CredentialStore.Delete(KeyService);
                try { File.Delete(Path.Combine(Paths.Library, "00000000-0000-4000-8000-000000000001.wav")); } catch { }
                try { Paths.AtomicWrite(SmokePath, m.ToJsonString()); } catch { }
                QuitNow();
                break;
            case "testYield":
                // Lets tests exercise the background-yield path; ignored outside test runs.
                if (!Paths.IsTestRun) break;
                YieldBackgroundAsync(() => Call("testYielded"));
                break;
            case "webFileDrop":
                // A foreground job blocks page drops the same way as window drops.
                if (_busyNative && !_backgroundJob) { Call("importBusyNotice"); break; }
                // Dropped files arrive as CoreWebView2File objects beside the message; only
                // non-empty paths of files that exist are kept.
                var dropped = ((IReadOnlyList<object>)e.AdditionalObjects ?? Array.Empty<object>())
                    .OfType<CoreWebView2File>().Select(file => file.Path)
                    .Where(droppedPath => !string.IsNullOrEmpty(droppedPath) && File.Exists(droppedPath)).ToList();
                // A drop whose files all fail the checks is ignored without a message.
                if (dropped.Count == 0) break;
                if (dropped.Count != 1) Fail("Drop one track at a time.");
                else if (!AudioExtensions.Contains(Path.GetExtension(dropped[0]))) Fail("Please drop a supported audio file.");
                else YieldBackgroundAsync(() => ImportSource(dropped[0]));
                break;
            case "importTrack":
                // Only a foreground job blocks this; a background job is stopped by the yield
                // before the import.
                if (_busyNative && !_backgroundJob) break;
                string[] picked = OpenAudioDialog(false);
                if (picked == null || picked.Length == 0) break;
                YieldBackgroundAsync(() => ImportSource(picked[0]));
                break;
            case "exportStems":
                // Ids are read now, before the yield, so the export gets the list the message
                // carried.
                var exportIds = ReadStringArray(m["ids"]);
                YieldBackgroundAsync(() => ExportStemsDialog(exportIds, m["name"]?.GetValue<string>()));
                break;
            case "jobPriority":
                PromoteBackgroundJob();
                break;
            case "jsError":
                // The counter keeps rising past 20, but only the first 20 errors are logged.
                if (Interlocked.Increment(ref _jsErrorsLogged) > 20) break;
                AppLog.Write("page error: " + m["text"]?.GetValue<string>());
                break;
            case "analyseTrack":
                string sourceAnalyse = m["sourceID"]?.GetValue<string>();
                string jobAnalyse = m["jobID"]?.GetValue<string>();
                // Both the source id and the job id are required; without them nothing starts.
                if (sourceAnalyse != null && jobAnalyse != null)
                    StartDisco("analyse", sourceAnalyse, jobId: jobAnalyse);
                break;
            case "warpTrack":
                string warpSource = m["sourceID"]?.GetValue<string>();
                double? warpBpm = ReadDouble(m["bpm"]);
                string warpMode = m["mode"]?.GetValue<string>();
                // Source, tempo and mode are required; the other fields are optional, and
                // ReadDoubleArray and ReadIntArray turn entries that aren't numbers into 0.
                if (warpSource == null || warpBpm == null || warpMode == null) break;
                StartDisco("warp", warpSource, warpBpm.Value, warpMode, ReadInt(m["firstIndex"]),
                    ReadDoubleArray(m["beatOffsets"]), ReadDoubleArray(m["beatTimes"]),
                    ReadIntArray(m["anchorBeats"]), ReadIntArray(m["barResets"]), ReadDouble(m["gridOrigin"]),
                    ReadStringArray(m["stemIDs"]), m["jobID"]?.GetValue<string>(), m["background"]?.GetValue<bool>() ?? false);
                break;
            case "prepareStems":
                string prepareId = m["id"]?.GetValue<string>();
                string prepareJob = m["jobID"]?.GetValue<string>();
                // Both the track id and the job id are required; the provider defaults to local
                // and the flags to false.
                if (prepareId == null || prepareJob == null) break;
                PrepareStems(prepareId, prepareJob, m["provider"]?.GetValue<string>() ?? "local",
                    m["cloudApproved"]?.GetValue<bool>() ?? false, m["background"]?.GetValue<bool>() ?? false);
                break;
            case "djEdit":
                StartDjEdit(m);
                break;
            case "discardDJEdit":
                _lib.DiscardDjEdit(ReadStringArray(m["ids"]), m["mix"]?.GetValue<string>());
                break;
            case "import":
                // Any running job, background included, blocks this multi-file import; ImportFiles
                // checks the same flag.
                if (_busyNative) break;
                string[] importPicked = OpenAudioDialog(true);
                if (importPicked == null || importPicked.Length == 0) break;
                ImportFiles(importPicked);
                break;
            case "separate":
                // Any running job blocks a new separation, and StartSeparation checks again.
                if (_busyNative) break;
                string[] separatePicked = OpenAudioDialog(false);
                if (separatePicked == null || separatePicked.Length == 0) break;
                StartSeparation(separatePicked[0]);
                break;
            case "save":
                // The state must be an object whose id passes Paths.ValidId.
                if (m["state"] is not JsonObject saveState || !Paths.ValidId(saveState["id"]?.GetValue<string>())) break;
                bool quiet = m["quiet"]?.GetValue<bool>() ?? false;
                // The deep clone gives the queued save its own copy, since the save runs later on
                // a pool thread while the message tree is discarded.
                EnqueueSave((JsonObject)saveState.DeepClone(), quiet);
                break;
            case "testMakeAudio":
                // Test-only helper: creates audio files of a chosen age. Exists only under
                // the test harness — the UI never sends this.
                if (!Paths.IsTestRun) break;
                {
                    // Each valid id gets a 100000-byte file whose last write time is ageMinutes in
                    // the past: ageMinutes 90 dates the files 90 minutes back, and a missing value
                    // dates them now.
                    List<string> ids = ReadStringArray(m["ids"]);
                    double age = m["ageMinutes"]?.GetValue<double>() ?? 0;
                    DateTime write = DateTime.UtcNow.AddMinutes(-age);
                    foreach (string id in ids.Where(Paths.ValidId))
                    {
                        string path = Path.Combine(Paths.Library, id + ".wav");
                        File.WriteAllBytes(path, new byte[100000]);
                        File.SetLastWriteTimeUtc(path, write);
                    }
                    // The reply counts every id sent, including any skipped as invalid.
                    Call("testAudioMade", ids.Count);
                }
                break;
            case "revealExport":
                string revealPath = m["path"]?.GetValue<string>();
                // The export list is resent afterwards so the page sees which exports still exist.
                if (revealPath != null) { _lib.RevealExport(revealPath); Call("receiveExports", _lib.GetExportsWithExists()); }
                break;
            case "load":
                // Only a foreground job blocks loading; a background job is stopped first.
                if (_busyNative && !_backgroundJob) break;
                string loadId = m["id"]?.GetValue<string>();
                if (loadId != null && Paths.ValidId(loadId))
                    YieldBackgroundAsync(() =>
                    {
                        string session = Path.Combine(Paths.Sessions, loadId + ".json");
                        // The session file is read only if no job started during the yield; a
                        // missing file or non-object JSON sends nothing.
                        if (!_busyNative && File.Exists(session)
                            && JsonNode.Parse(File.ReadAllText(session)) is JsonObject record)
                            Call("receiveState", record, _lib.ListMixes());
                    });
                break;
            case "discardRecovery":
                // A missing recovery file is not an error.
                try { File.Delete(Paths.RecoveryFile); } catch { }
                break;
            case "testRecoveryState":
                // Always answers, with an empty object when there is no recovery record.
                Call("receiveRecoveryCheck", _lib.RecoveryRecord() ?? new JsonObject());
                break;
            case "library":
                Paths.OpenInExplorer(Paths.Library);
                break;
            case "libraryInfo":
                // keep and current tell the library which items the page still uses.
                Call("receiveLibrary", _lib.BuildLibraryInfo(ReadStringArray(m["keep"]), m["current"]?.GetValue<string>()));
                break;
            case "deleteMixes":
                try
                {
                    // The count and bytes freed are reported, then the mix list is refreshed.
                    var (count, bytes) = _lib.DeleteMixes(ReadStringArray(m["ids"]), ReadStringArray(m["keep"]));
                    Call("mixesDeleted", new Dictionary<string, object> { ["count"] = count, ["bytes"] = bytes });
                    Call("receiveMixes", _lib.ListMixes());
                }
                catch (Exception ex) { Fail("Could not delete: " + ex.Message); }
                break;
            case "cleanLibrary":
                try
                {
                    // Reports files removed, bytes freed and the empty value from CleanLibrary,
                    // then refreshes the mix list.
                    var (removed, freed, empty) = _lib.CleanLibrary(ReadStringArray(m["keep"]), m["current"]?.GetValue<string>());
                    Call("libraryCleaned", new Dictionary<string, object> { ["files"] = removed, ["bytes"] = freed, ["empty"] = empty });
                    Call("receiveMixes", _lib.ListMixes());
                }
                catch (Exception ex) { Fail("Could not clean up: " + ex.Message); }
                break;
            case "duplicateMix":
                string dupId = m["id"]?.GetValue<string>();
                // A null copy id from DuplicateMix means nothing was copied and nothing is sent.
                if (dupId != null)
                    try { string copyId = _lib.DuplicateMix(dupId); if (copyId != null) { Call("mixDuplicated", copyId); Call("receiveMixes", _lib.ListMixes()); } }
                    catch (Exception ex) { Fail("Could not duplicate: " + ex.Message); }
                break;
            case "renameMix":
                string renId = m["id"]?.GetValue<string>(), renName = m["name"]?.GetValue<string>();
                // The mix list is refreshed after any rename call, whatever it changed.
                if (renId != null && renName != null) { _lib.RenameMix(renId, renName); Call("receiveMixes", _lib.ListMixes()); }
                break;
            case "revealMix":
                string revId = m["id"]?.GetValue<string>();
                if (revId != null) _lib.RevealMix(revId);
                break;
            case "exportMixStems":
                // An empty or missing groups array does nothing.
                if (m["groups"] is JsonArray groups && groups.Count > 0) ExportMixStems(groups);
                break;
            case "exports":
                Call("receiveExports", _lib.GetExportsWithExists());
                break;
            case "cancel":
                // The flag is set before the kill, so worker threads see cancellation as soon as
                // the killed process's output ends.
                _cancelled = true;
                KillActiveProcess();
                break;
            case "exportChosen":
                HandleExportChosen(m);
                break;
            case "chooseExport":
                // The save dialog is shown only if no job started during the yield.
                YieldBackgroundAsync(() => { if (!_busyNative) ChooseExport(m["name"]?.GetValue<string>() ?? "Mix"); });
                break;
            case "exportChunk":
                try
                {
                    string base64Export = m["base64"]?.GetValue<string>();
                    // An export chunk needs an open export stream and fewer than 1500000 base64
                    // characters; anything else aborts the export.
                    if (_exportStream == null || string.IsNullOrEmpty(base64Export) || base64Export.Length >= 1500000)
                        throw new InvalidOperationException("Invalid export data");
                    byte[] exportData = Convert.FromBase64String(base64Export);
                    _exportStream.Write(exportData, 0, exportData.Length);
                    // Each chunk is acknowledged after it is written, so the page sends the next
                    // one only when this one is on disk.
                    Call("exportAck");
                }
                catch (Exception ex) { AbortExport(); Fail(ex.Message); }
                break;
            case "discardStemAudio":
                // Only ids that pass Paths.ValidId are considered; DiscardStemAudio then keeps
                // only ids it recorded itself.
                if (m["id"]?.GetValue<string>() is string discard && Paths.ValidId(discard)) DiscardStemAudio(discard);
                break;
            case "exportFinish":
                FinishExport();
                break;
            case "exportWarped":
                {
                    string wid = m["id"]?.GetValue<string>();
                    // The warped id must be valid and registered; otherwise the open export is
                    // dropped and the user is told to reapply the timing.
                    if (!Paths.ValidId(wid) || !_lib.Registry.ContainsKey(wid))
                    {
                        AbortExport();
                        Fail("The warped audio is missing. Reapply the timing and try again.");
                        break;
                    }
                    // The encoder reads the warped Library file instead of the chunks sent by the
                    // page.
                    FinishEncodedExport(Path.Combine(Paths.Library, wid + ".wav"));
                }
                break;
            case "exportAbort":
                AbortExport();
                break;
        }
    }

    void HandleReady()
    {
        // Startup picks exactly one path, in this order: screenshots, blank QA, QA track, disco
        // test, pipeline test, smoke test, demo, then normal startup.
        if (ScreenshotDir != null)
        {
            _ = RunScreenshotCaptureAsync(ScreenshotDir, ArgValue("--qa-track"));
            return;
        }
        if (HasFlag("--qa-blank"))
        {
            // The blank QA start sends no recovery offer and loads no session.
            Eval("window.testMode=true;window.qaMode=true;");
            SendTrialState();
            Call("receiveState", null, _lib.ListMixes());
            return;
        }
        string qaTrack = ArgValue("--qa-track");
        if (qaTrack != null)
        {
            Eval("window.testMode=true;window.qaMode=true;");
            SendTrialState();
            // A QA track is imported as soon as the page is ready.
            ImportSource(qaTrack);
            return;
        }
        if (DiscoTestPath != null)
        {
            // The track is the first value after --disco-test; the report path is the second.
            string discoTrack = ArgValue("--disco-test");
            if (discoTrack != null)
            {
                Eval("window.testMode=true;");
                ImportSource(discoTrack);
                return;
            }
        }
        if (PipelinePath != null)
        {
            // The pipeline test runs a separation on the given track instead of an import.
            string pipelineTrack = ArgValue("--pipeline-test");
            if (pipelineTrack != null)
            {
                Eval("window.testMode=true;");
                StartSeparation(pipelineTrack);
                return;
            }
        }
        if (SmokePath != null)
        {
            string fixture = ArgValue("--fixture");
            if (fixture != null)
            {
                try
                {
                    // The fixture always uses this fixed id, which testReport deletes again at the
                    // end.
                    string fixtureId = "00000000-0000-4000-8000-000000000001";
                    string fixturePath = Path.Combine(Paths.Library, fixtureId + ".wav");
                    // Any earlier fixture file is removed so the conversion writes a fresh one.
                    try { File.Delete(fixturePath); } catch { }
                    AudioConverter.ConvertToStandardWav(fixture, fixturePath, Paths.ResourcesDir, Paths.PythonExe);
                    Eval("window.smokeFixture='" + fixtureId + "';");
                }
                catch (Exception ex) { Fail(ex.Message); }
            }
            // A model source override is passed to the page only when it starts with the loopback
            // http prefix.
            string modelSource = Environment.GetEnvironmentVariable("DISCO_PREP_MODEL_SOURCE");
            if (!string.IsNullOrEmpty(modelSource) && modelSource.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                Eval("window.qaModelSource=" + Paths.JsonText(modelSource) + ";");
            // Smoke results come back through the page bridge as a testReport message, which
            // writes the report and quits.
            Eval("runSmokeTests().then(result=>window.webkit.messageHandlers.bridge.postMessage({action:'testReport',result})).catch(e=>window.webkit.messageHandlers.bridge.postMessage({action:'testReport',error:String(e)}));");
            return;
        }
        if (HasFlag("--demo"))
        {
            Eval("loadDemo();");
            return;
        }
        // Normal startup: trial state first, then the mix list and any recovery offer.
        SendTrialState();
        SendStartupState();
    }

    async Task RunScreenshotCaptureAsync(string outDir, string trackPath)
    {
        try
        {
            // Narrow windows zoom out: width 1100 gives about 0.79, while width 800 would give
            // 0.57 and is held at the 0.65 floor.
            Directory.CreateDirectory(outDir);
            // A narrow window is zoomed out rather than clipped.
            if (_web.Width < 1300) _web.ZoomFactor = Math.Max(0.65, _web.Width / 1400.0);
            // The pauses below give the page time to render before each capture.
            await EvalAsync("window.testMode=true;window.qaMode=true;");
            Call("receiveState", null, _lib.ListMixes());
            await Task.Delay(1200);
            await CapturePngAsync(Path.Combine(outDir, "01-welcome-dark.png"));
            // Flip theme via the same mechanism the native side uses
            await EvalAsync("document.documentElement.dataset.theme='light';");
            // The native title bar is switched alongside the page theme, so each shot matches.
            ApplyDarkTitleBar(false);
            await Task.Delay(400);
            await CapturePngAsync(Path.Combine(outDir, "02-welcome-light.png"));
            await EvalAsync("document.documentElement.dataset.theme='dark';");
            ApplyDarkTitleBar(true);
            await EvalAsync("loadDemo();");
            await Task.Delay(1200);
            await CapturePngAsync(Path.Combine(outDir, "03-mixer-demo-dark.png"));
            await EvalAsync("document.documentElement.dataset.theme='light';");
            ApplyDarkTitleBar(false);
            await Task.Delay(400);
            await CapturePngAsync(Path.Combine(outDir, "04-mixer-demo-light.png"));
        }
        catch (Exception ex)
        {
            // A failure leaves its details in the screenshot folder; the finally block quits
            // either way.
            try { File.WriteAllText(Path.Combine(outDir, "screenshot-error.txt"), ex.ToString()); } catch { }
        }
        finally { QuitNow(); }
    }

    async Task CapturePngAsync(string filePath)
    {
        if (_web.CoreWebView2 == null) return;
        // The file is created before the capture, so a failed capture can leave an empty file
        // behind.
        using var fs = File.Create(filePath);
        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
    }

    void SendStartupState()
    {
        // The recovery record is read before the page gets the mix list.
        var recovery = _lib.RecoveryRecord();
        Call("receiveState", null, _lib.ListMixes());
        if (recovery != null)
        {
            if (recovery["state"] is JsonObject state)
            {
                // A recovered state is saved as a session first, so it is kept even if the user
                // declines the offer; save failures are ignored.
                try { _lib.PersistSession(state); }
                catch { }
            }
            Call("offerRecovery", recovery);
        }
        if (RecoveryTestPath != null)
            _ = RunJsTestReportAsync("window.testMode=true;return await window.runRecoveryTests(" + (recovery ?? new()).ToJsonString() + ");", RecoveryTestPath);
    }

    async Task RunJsTestReportAsync(string bodyJs, string reportPath)
    {
        // A fresh result slot per run.
        string slot = Guid.NewGuid().ToString("N");
        // A fresh random key per run means a result left by an earlier run can't be read as this
        // one's.
        string resultKey = "__sleeveTest_" + slot;
        // Wraps the test body in an async function and stores {passed, result} or {passed:false,
        // error, details} in the result key; the script returns at once without waiting for the
        // test.
        string wrapper = $@"(async()=>{{try{{const v=await(async()=>{{{bodyJs}}})();window.{resultKey}={{passed:true,result:v}};}}catch(e){{window.{resultKey}={{passed:false,error:String(e?.message||e),details:String(e?.stack||'')}};}}}})();";
        await EvalAsync(wrapper);
        // Polls every 250 ms for up to 22 minutes.
        DateTime deadline = DateTime.UtcNow.AddMinutes(22);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            string json = await EvalAsync($"window.{resultKey}?JSON.stringify(window.{resultKey}):''");
            // ExecuteScriptAsync returns JSON, so an empty string comes back as "\"\"" and a
            // missing value as "null"; both mean not finished yet.
            if (!string.IsNullOrEmpty(json) && json != "\"\"" && json != "null")
            {
                // The page's JSON.stringify result arrives quoted a second time; deserializing to
                // string unwraps it into the report text.
                string payload = JsonSerializer.Deserialize<string>(json) ?? json;
                Paths.AtomicWrite(reportPath, payload);
                // This flag ends the process straight after the report, skipping the normal
                // closing sequence.
                if (HasFlag("--qa-crash-after-report"))
                    Environment.Exit(0);
                QuitNow();
                return;
            }
        }
        // A timeout writes a failed report, then quits.
        Paths.AtomicWrite(reportPath, Paths.JsonText(new Dictionary<string, object> { ["passed"] = false, ["error"] = "Test timed out" }));
        QuitNow();
    }

    Dictionary<string, object> AppSettings()
    {
        // outputUID is an opaque device UID (empty = system default).
        try
        {
            // The settings file is read again on every call; a missing file, bad JSON or a
            // non-object falls through to the defaults below.
            if (File.Exists(Paths.SettingsFile) && JsonNode.Parse(File.ReadAllText(Paths.SettingsFile)) is JsonObject s)
                return LibraryManager.ToDict(s);
        }
        catch { }
        // Defaults: local provider and the system default output device.
        return new Dictionary<string, object> { ["provider"] = "local", ["outputUID"] = "" };
    }

    static string SanitizeExportSuffix(string raw)
    {
        // Null or empty gives an empty suffix.
        if (string.IsNullOrEmpty(raw)) return "";
        // Drops characters not allowed in file names, plus CR, LF and tab, then trims. "My:Edit?"
        // becomes "MyEdit".
        var cleaned = new string(raw.Where(c => "/\\:*?\"<>|\r\n\t".IndexOf(c) < 0).ToArray()).Trim();
        // Cut to 40 characters after trimming, so a 50-character suffix keeps its first 40, and
        // the cut can leave a trailing space.
        return cleaned.Length <= 40 ? cleaned : cleaned[..40];
    }

    void SendSettings(bool saved = false)
    {
        // Saved values are sent with the live device list, whether a key is stored, and the larger
        // model's state.
        var settings = AppSettings();
        settings["devices"] = _appOutput.OutputDevices();
        settings["hasKey"] = CredentialStore.Read(KeyService) != null;
        settings["saved"] = saved;
        // Missing values get defaults: quality standard, background stems on, suffix "(DJ Edit)",
        // buffer standard; a background value that isn't a bool also counts as on.
        settings["quality"] = settings.GetValueOrDefault("quality")?.ToString() ?? "standard";
        settings["best"] = _best.State();
        settings["backgroundStems"] = settings.TryGetValue("backgroundStems", out object bgs) && bgs is bool bgVal ? bgVal : true;
        settings["exportSuffix"] = settings.TryGetValue("exportSuffix", out object sx) && sx is string sxString ? sxString : "(DJ Edit)";
        settings["audioBuffer"] = settings.TryGetValue("audioBuffer", out object ab) && ab?.ToString() == "large" ? "large" : "standard";
        Call("receiveSettings", settings);
    }

    void SaveSettings(JsonObject m)
    {
        try
        {
            // The current file supplies values the message leaves out.
            var current = AppSettings();
            // Any provider other than "mvsep" is saved as local.
            string provider = m["provider"]?.GetValue<string>() == "mvsep" ? "mvsep" : "local";
            string uid = m["outputUID"]?.GetValue<string>() ?? "";
            // A chosen output must be among the connected devices; an empty id means the system
            // default and always passes.
            if (!string.IsNullOrEmpty(uid) && !_appOutput.OutputDevices().Any(d => d["uid"] == uid))
                throw new InvalidOperationException("This audio output is disconnected.");
            string key = m["apiKey"]?.GetValue<string>()?.Trim();
            if (!string.IsNullOrEmpty(key))
            {
                // Keys of 1024 characters or more, or with a line break, are refused before
                // anything is stored.
                if (key.Length >= 1024 || key.Contains('\n')) throw new InvalidOperationException("Paste just your API key.");
                CredentialStore.Write(KeyService, key);
            }
            // A new key is stored and removeKey is applied before the provider check below, so
            // those credential changes stay even when that check throws.
            if (m["removeKey"]?.GetValue<bool>() == true) CredentialStore.Delete(KeyService);
            // The cloud provider can only be saved while a key is stored.
            if (provider == "mvsep" && CredentialStore.Read(KeyService) == null)
                throw new InvalidOperationException("Add your MVSEP API key first, or choose Built-in.");
            string quality = m["quality"]?.GetValue<string>() == "best" ? "best" : "standard";
            bool currentBg = current.TryGetValue("backgroundStems", out object currentBgValue) && currentBgValue is bool cbv ? cbv : true;
            // backgroundStems is replaced only by a real bool; the other fields are replaced only
            // when their key is present.
            bool backgroundStems = m["backgroundStems"] is JsonValue bgv && bgv.TryGetValue(out bool parsedBg) ? parsedBg : currentBg;
            string currentSuffix = current.TryGetValue("exportSuffix", out object currentSufValue) && currentSufValue is string cs ? cs : "(DJ Edit)";
            string exportSuffix = m.ContainsKey("exportSuffix") ? SanitizeExportSuffix(m["exportSuffix"]?.GetValue<string>()) : currentSuffix;
            string currentBuf = current.TryGetValue("audioBuffer", out object currentBufValue) && currentBufValue?.ToString() == "large" ? "large" : "standard";
            string audioBuffer = m.ContainsKey("audioBuffer") ? (m["audioBuffer"]?.GetValue<string>() == "large" ? "large" : "standard") : currentBuf;
            // The file is rewritten with just these keys, plus bestOffered when it was already
            // set.
            var saved = new Dictionary<string, object> { ["provider"] = provider, ["outputUID"] = uid, ["quality"] = quality, ["backgroundStems"] = backgroundStems, ["exportSuffix"] = exportSuffix, ["audioBuffer"] = audioBuffer };
            if (BestOffered(current)) saved["bestOffered"] = true;
            Paths.AtomicWrite(Paths.SettingsFile, Paths.JsonText(saved));
            // The output is stopped so the next start uses the new device.
            _appOutput.Stop();
            _appOutput.DeviceUid = uid;
            SendSettings(true);
        }
        catch (Exception ex) { Call("settingsError", ex.Message); }
    }


    // ---- Better separation (Best model) ------------------------------

    // Download or remove the model. Any other step just reports where things stand.
    void HandleBestModel(JsonObject m)
    {
        // Any step other than download, cancel or remove just reports the state.
        switch (m["step"]?.GetValue<string>())
        {
            case "download":
                // A test source is honoured only under the smoke test.
                string src = SmokePath != null ? m["testSource"]?.GetValue<string>() : null;
                // Without a test source the built-in download address is used.
                if (string.IsNullOrEmpty(src)) src = "https://downloads.example/sleeve-disco-prep-models/releases/download/bs-roformer-sw-3stem-onnx-1/BS-ROFO-SW-3stem-ONNX.zip";
                // Progress updates resend the state; the completion callback gets a null error on
                // success.
                _best.StartDownload(src, _ => Call("bestModelState", _best.State()),
                    err =>
                    {
                        Call("bestModelState", _best.State(err));
                        if (err == null)
                        {
                            // On success quality switches to best, is saved, and the page gets the
                            // new settings and a ready notice.
                            var s = AppSettings();
                            s["quality"] = "best";
                            Paths.AtomicWrite(Paths.SettingsFile, Paths.JsonText(s));
                            SendSettings();
                            Call("betterModelReady", "best");
                            if (!Paths.IsTestRun)
                            {
                                // Check the graphics card again, and report once the check is done.
                                GraphicsCard.Recheck((script, scriptArgs) => CreatePythonStartInfo(script, scriptArgs));
                                // Outside test runs the card is checked again; the state is sent
                                // now, and once more when that check finishes.
                                Call("bestModelState", _best.State());
                                GraphicsCard.WhenChecked(() => Call("bestModelState", _best.State()));
                            }
                        }
                    });
                // The state is sent right away so the page shows the download as started.
                Call("bestModelState", _best.State());
                break;
            case "cancel":
                _best.Cancel();
                Call("bestModelState", _best.State());
                break;
            case "remove":
                _best.Remove();
                Call("bestModelState", _best.State());
                break;
            default:
                Call("bestModelState", _best.State());
                break;
        }
    }

    // Offered once — the download can take minutes.
    static bool BestOffered(Dictionary<string, object> s) =>
        string.Equals(s.GetValueOrDefault("bestOffered")?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

    void HandleBestOffer(string answer)
    {
        // "check" only decides whether to make the offer; any other answer is final and recorded.
        if (answer == "check")
        {
            // Test runs skip the offer unless they ask for it.
            if (Paths.IsTestRun && !_args.Contains("--qa-best-offer")) return;
            // The offer is made only once the card check says the graphics card is fast.
            GraphicsCard.WhenChecked(() => RunOnUi(delegate
            {
                Call("bestModelState", _best.State());
                // No offer is made if it was already made (a bool true or the text "true" in any
                // case both count), if the cloud provider is chosen, if the model is installed or
                // downloading, or if the card is not rated "fast".
                var cs = AppSettings();
                // MVSEP splits on its own servers, so a card check here says nothing about it.
                if (BestOffered(cs) || cs.GetValueOrDefault("provider")?.ToString() == "mvsep"
                    || _best.IsInstalled() || _best.IsDownloading
                    || GraphicsCard.Hardware() != "fast") return;
                AppLog.Write("Best quality: the graphics card passed the check, so the Best download is offered");
                Call("offerBestModel", new Dictionary<string, object> { ["bytes"] = BestModelManager.BestModelSize });
            }));
            return;
        }
        // Any answer, "download" or not, marks the offer as made so it is not shown again.
        var s = AppSettings();
        s["bestOffered"] = true;
        Paths.AtomicWrite(Paths.SettingsFile, Paths.JsonText(s));
        AppLog.Write("Best quality offer: " + (answer == "download" ? "download chosen" : "not now"));
        // "download" starts the same download as the settings page; other answers only save the
        // flag.
        if (answer == "download") HandleBestModel(new JsonObject { ["step"] = "download" });
    }

    // The folder of the installed model, or none; only ever used when quality is 'best'.
    string StemModelFolder()
    {
        // Settings are read on each call, so a quality change applies to the next split.
        if (AppSettings().GetValueOrDefault("quality")?.ToString() != "best") return null;
        return _best.IsInstalled() ? Paths.BestModelFolder : null;
    }

    // Opens MVSEP's account, API key and plan pages, and the upgrade page.
    static void OpenSettingsLink(string kind)
    {
        // Only these four kinds open a page; anything else does nothing.
        string url = kind switch
        {
            "account" => "https://mvsep.com/en",
            "key" => "https://mvsep.com/en/full_api",
            "plans" => "https://mvsep.com/en/plans",
            "upgrade" => "https://meldara.example/disco-prep.html?utm_source=app&utm_medium=trial&utm_campaign=upgrade",
            _ => null
        };
        if (url == null) return;
        try
        {
            // UseShellExecute resolves the registered default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Sends the trial state as produced by TrialState.ToJson.
    /// </summary>
    void SendTrialState() => Call("receiveTrialState", TrialState.ToJson());

    bool TrialAllowsExport()
    {
        // When the trial refuses, the page is told the limit was reached and the caller stops.
        if (TrialState.AllowsExport())
        {
            return true;
        }
        Call("trialLimitReached", TrialState.ToJson());
        return false;
    }

    void RecordTrialExport(int count = 1)
    {
        // Test runs and counts of zero or less never use up trial exports.
        if (count <= 0 || SmokePath != null || DiscoTestPath != null)
        {
            return;
        }
        TrialState.RecordExport(count);
        SendTrialState();
    }

    static string[] OpenAudioDialog(bool multiple)
    {
        // Modal file dialog on the UI thread; Multiselect decides whether several files can be
        // chosen.
        using var dialog = new OpenFileDialog
        {
            Multiselect = multiple,
            Filter = "Audio files|*.wav;*.wave;*.aif;*.aiff;*.mp3;*.m4a;*.aac;*.flac;*.ogg;*.opus;*.wma|All files|*.*",
            Title = multiple ? "Choose stems" : "Choose a track"
        };
        // Cancel gives null, which callers treat like an empty choice.
        return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : null;
    }

    // Imports one track as Backing; in the disco test it then runs the integration tests.
    void ImportSource(string path) => ImportFiles([path],
        new Dictionary<string, string> { [Path.GetFileName(path)] = "Backing" },
        items =>
        {
            // The source is always imported with the role Backing; in the disco test the imported
            // items are embedded as JSON in the test script, and --reported-test picks the
            // regression suite.
            if (DiscoTestPath != null)
            {
                string method = HasFlag("--reported-test") ? "runReportedRegressionTests" : "runDiscoIntegrationTests";
                _ = RunJsTestReportAsync($"window.testMode=true;await window.receiveSource({Paths.JsonText(items)});return await window.{method}();", DiscoTestPath);
            }
            else Call("receiveSource", items);
        });

    void ImportFiles(string[] paths, Dictionary<string, string> roles = null, Action<List<Dictionary<string, object>>> completion = null)
    {
        // A job in progress, background included, makes this a silent no-op.
        if (_busyNative) return;
        // The busy flag is set on the UI thread before the work starts, so a second request in the
        // meantime returns at the check above.
        _busyNative = true; _cancelled = false; UpdateActivity();
        Call("nativeProgress", "Preparing audio files…", 0.0);
        Task.Run(() =>
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                // More than 64 paths fail the whole import before any file is converted.
                if (paths.Length > 64) throw new InvalidOperationException("Select up to 64 stems at a time.");
                for (int i = 0; i < paths.Length; i++)
                {
                    // Cancellation is checked between files; the file being converted finishes
                    // first.
                    if (_cancelled) throw new InvalidOperationException("Cancelled");
                    string source = paths[i];
                    // Each file gets a new upper-case GUID as its Library id and file name.
                    string id = Guid.NewGuid().ToString().ToUpperInvariant();
                    string dest = Path.Combine(Paths.Library, id + ".wav");
                    AppLog.Write($"import: {Path.GetFileName(source)} ({SizeText(source)})");
                    // A failed conversion deletes its partial output and reports the failure with
                    // the source file name.
                    try { AudioConverter.ConvertToStandardWav(source, dest, Paths.ResourcesDir, Paths.PythonExe); }
                    catch (Exception ex)
                    {
                        try { File.Delete(dest); } catch { }
                        throw new InvalidOperationException(Path.GetFileName(source) + ": " + ex.Message);
                    }
                    var entry = new Dictionary<string, object> { ["id"] = id, ["name"] = Path.GetFileNameWithoutExtension(source), ["gain"] = 0 };
                    // Roles are matched by file name only, so two sources with the same file name
                    // get the same role.
                    if (roles != null && roles.TryGetValue(Path.GetFileName(source), out string pathRole)) entry["role"] = pathRole;
                    result.Add(entry);
                    // Progress is the fraction of files done: for three files, 0.33, 0.67, then
                    // 1.0.
                    Call("nativeProgress", $"Preparing {i + 1} of {paths.Length} files…", (double)(i + 1) / paths.Length);
                }
                // The registry is changed and written on the UI thread, and only after every file
                // converted.
                RunOnUi(() =>
                {
                    foreach (var stem in result) _lib.Registry[stem["id"].ToString()] = stem;
                    _lib.WriteRegistry();
                    _busyNative = false; UpdateActivity();
                    // A completion callback replaces the default receiveTracks message.
                    if (completion != null) completion(result);
                    else Call("receiveTracks", result);
                });
            }
            catch (Exception ex)
            {
                // On failure or cancel, every file already converted in this batch is deleted, so
                // no unregistered audio is left in the Library.
                foreach (var item in result) { try { File.Delete(Path.Combine(Paths.Library, item["id"]?.ToString() + ".wav")); } catch { } }
                // Cancellation is reported as such; any other error is shown to the user.
                RunOnUi(() => { _busyNative = false; UpdateActivity(); if (_cancelled) Call("nativeCancelled"); else Fail(ex.Message); });
            }
        });
    }

    /// <summary>
    /// Background work needs: no quit under way, no open export stream, no export destination
    /// pending, and the hold time passed.
    /// </summary>
    bool BackgroundAllowed => !_quitPending && _exportStream == null && _exportDestination == null && DateTime.UtcNow >= _backgroundHoldUntil;

    async Task YieldBackgroundAsync(Action next, string timeoutCallback = "importBusyNotice")
    {
        // Hold off new background work for a while, stop any running background job,
        // then run the requested action.
        _backgroundHoldUntil = DateTime.UtcNow.AddSeconds(20);
        if (_busyNative && _backgroundJob)
        {
            _cancelled = true; KillActiveProcess();
            // Waits up to 200 × 50 ms, about 10 seconds, for the stopped job to clear _busyNative.
            for (int i = 0; _busyNative && !_quitPending && i < 200; i++) await Task.Delay(50);
            if (_quitPending) return;
            // If the job is still busy after the wait, the caller's timeout message is sent
            // instead of running the action.
            if (_busyNative) { Call(timeoutCallback); return; }
        }
        // With no background job running, the action runs at once; nothing runs once a quit is
        // pending.
        if (!_quitPending) next();
    }

    void PromoteBackgroundJob()
    {
        lock (_procLock)
        {
            // Only a background job can be promoted; a second request is a no-op.
            if (!_backgroundJob) return;
            _backgroundJob = false;
            // The worker is raised from Idle to Normal under the lock, so StartWorkerProcess can't
            // set Idle on it at the same moment.
            if (_process != null) SetWorkerPriority(_process, ProcessPriorityClass.Normal);
        }
        // Held partial stems are copied and cleared, then sent in the order they arrived.
        var held = _heldBackgroundPartialChunks.ToList();
        _heldBackgroundPartialChunks.Clear();
        foreach (var wrapped in held) Call("receiveStemAudio", wrapped.Chunk, wrapped.Token);
    }

    void PrepareStems(string id, string jobId, string provider, bool cloudApproved, bool background)
    {
        // A background request is declined unless the provider is local and BackgroundAllowed
        // holds; foreground refusals return silently.
        if (_busyNative || _process != null || !Paths.ValidId(id) || !_lib.Registry.ContainsKey(id)
            || (background && (provider != "local" || !BackgroundAllowed)))
        { if (background) Call("backgroundDeclined", jobId); return; }
        // Prepared stems are always split from the track's Library file.
        StartSeparation(Path.Combine(Paths.Library, id + ".wav"), provider, cloudApproved, background, jobId);
    }

    void StartSeparation(string path, string provider = "local", bool cloudApproved = false, bool background = false, string jobId = null)
    {
        // Another job or a live worker makes this a silent no-op.
        if (_busyNative || _process != null) return;
        bool cloud = provider == "mvsep";
        // Cloud separation needs the page's upload approval and a stored key; each missing piece
        // gets its own message.
        if (cloud && !cloudApproved) { Fail("Approve the MVSEP upload first."); return; }
        string key = cloud ? CredentialStore.Read(KeyService) : null;
        if (cloud && key == null) { Fail("Add your MVSEP API key in Settings."); return; }
        // _backgroundJob is set before the worker starts, because StartWorkerProcess reads it to
        // pick Idle priority.
        _busyNative = true; _cancelled = false; _backgroundJob = background;
        // Per-run state from any earlier separation is cleared: stems, held chunks and error text.
        _preparedStemToken = jobId; _pendingStems.Clear(); _heldBackgroundPartialChunks.Clear(); _stderrText = "";
        UpdateActivity();
        // Each run gets its own folder under Jobs, deleted when the run ends.
        string job = Path.Combine(Paths.Jobs, Guid.NewGuid().ToString());
        Call("nativeProgress", "Preparing the track for local separation…", 0.0);
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(job);
                // A file already in the Library is worked on in place; anything else is
                // converted into the job folder first.
                string input;
                // A file directly inside the Library is used as is; any other path is converted
                // into the job folder first.
                bool sepInLibrary = Path.GetDirectoryName(Path.GetFullPath(path))!
                    .Equals(Path.GetFullPath(Paths.Library), StringComparison.OrdinalIgnoreCase)
                    && File.Exists(path);
                if (sepInLibrary) input = path;
                else
                {
                    input = Path.Combine(job, "input.wav");
                    AudioConverter.ConvertToStandardWav(path, input, Paths.ResourcesDir, Paths.PythonExe);
                }
                // A cancel during the conversion stops before any worker starts.
                if (_cancelled) throw new InvalidOperationException("Cancelled");
                // The cloud worker and the local separator share the same arguments: the input wav
                // and the stems folder.
                string script = Path.Combine(Paths.ResourcesDir, cloud ? "mvsep_worker.py" : "separate.py");
                string stemDir = Path.Combine(job, "stems");
                // The stems folder sits inside the job folder, so deleting the job also removes
                // any stems left in it.
                var psi = CreatePythonStartInfo(script, input, stemDir);
                if (cloud)
                {
                    // The cloud worker gets an extra path beside the source with the .mvsep.json
                    // extension, and reads the key from standard input rather than the command
                    // line.
                    psi.ArgumentList.Add(Path.ChangeExtension(path, ".mvsep.json"));
                    psi.RedirectStandardInput = true;
                }
                else
                {
                    // A local split uses the larger model folder only when quality is best and the
                    // model is installed.
                    string modelFolder = StemModelFolder();
                    if (modelFolder != null) psi.Environment["DISCO_PREP_MODEL_DIR"] = modelFolder;
                }
                // TryAdd keeps a value already in the environment; 900 is used only when none is
                // set.
                if (!cloud) psi.Environment.TryAdd("DISCO_PREP_HANG_DUMP", "900");
                bool userCancelled;
                int exitCode;
                List<Dictionary<string, object>> stemsSnapshot;
                bool stuck;
                // The loop restarts the worker after a crash while RetryAfterCrash offers another
                // rung; a split has just one rung, so it runs at most twice.
                while (true)
                {
                    // The log line names the provider, background mode and card use.
                    AppLog.Write($"split ({(cloud ? "mvsep" : "local")}) started{(background ? " in the background" : "")}{CardText(psi)}");
                    // A background job runs at Idle whatever the priority given, because
                    // StartWorkerProcess checks _backgroundJob; only local splits get the
                    // watchdog, named "split".
                    using var process = StartWorkerProcess(psi, out var stderr, background ? ProcessPriorityClass.Normal : ProcessPriorityClass.BelowNormal, cloud ? null : "split");
                    // The key goes as a one-field JSON object, and closing the input tells the
                    // worker it is complete.
                    if (cloud) { process.StandardInput.Write(Paths.JsonText(new { key = key ?? "" })); process.StandardInput.Close(); }
                    // A cancel that arrived before _process was set is caught here.
                    if (_cancelled) KillActiveProcess();
                    // ReadLine returns null when the worker closes its output, usually on exit or
                    // after a kill.
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null) HandleWorkerLine(line);
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                    // Clears _process only if it still points at this worker.
                    ClearActiveProcess(process);
                    // The worker's own error line, when it sent one, wins over the raw stderr.
                    lock (stderr) if (_stderrText.Length == 0) _stderrText = stderr.ToString();
                    // The pending stems are copied now, as the retry below clears them.
                    stemsSnapshot = _pendingStems.ToList();
                    userCancelled = _cancelled;
                    stuck = _workerStuck;
                    // The log records the exit code, stem count, cancel and stuck flags, and
                    // indented error text.
                    AppLog.Write($"split ({(cloud ? "mvsep" : "local")}) finished: exit={exitCode} stems={stemsSnapshot.Count} cancelled={userCancelled}" + (stuck ? " stuck=True" : "") + (string.IsNullOrWhiteSpace(_stderrText) ? "" : "\r\n  " + _stderrText.Trim().Replace("\n", "\n  ")));
                    // A crashed local split gets an automatic retry (see RetryAfterCrash).
                    if (!cloud && !userCancelled && exitCode != 0
                        && RetryAfterCrash(psi, "split", exitCode, stuck) is string retryNote)
                    {
                        // A retry starts clean: stems, the stems folder and error text from the
                        // crashed attempt are removed, and the page's progress is reset.
                        _pendingStems.Clear(); TryDeleteDir(stemDir); _stderrText = "";
                        Call("nativeProgress", retryNote, 0.0);
                        continue;
                    }
                    break;
                }
                // Test marker with the final outcome of the loop.
                TestLog($"SEP_DONE exit={exitCode} stems={stemsSnapshot.Count} cancelled={userCancelled}");
                RunOnUi(() =>
                {
                    // Any partial stems still unclaimed are deleted 30 seconds after the split
                    // ends, whatever the outcome.
                    _busyNative = false; UpdateActivity(); DiscardAllStemAudioAfter(30000);
                    _preparedStemToken = null;
                    // A cancel from either moment, during the run or while this callback was
                    // queued, removes the job folder and reports cancellation.
                    if (userCancelled || _cancelled) { _backgroundJob = false; TryDeleteDir(job); Call("nativeCancelled"); return; }
                    // Success needs exit code 0 and exactly four stems; three or five stems count
                    // as failure.
                    if (exitCode != 0 || stemsSnapshot.Count != 4)
                    {
                        _backgroundJob = false;
                        // Only the last 600 characters of the error text are shown.
                        string tail = _stderrText.Length <= 600 ? _stderrText : _stderrText[^600..];
                        // A known failure gets a plain message from AppLog.FailureMessage;
                        // otherwise the raw tail is shown.
                        string failure = AppLog.FailureMessage(_stderrText, exitCode, stuck);
                        if (failure != null) Fail(failure);
                        else Fail("Separation failed. " + (string.IsNullOrEmpty(tail) ? "The local worker did not return four stems." : tail));
                        TryDeleteDir(job);
                        return;
                    }
                    // Stem paths and roles are taken from the worker's list; roles are keyed by
                    // file name, as ImportFiles and MoveReadyFilesToLibrary expect.
                    string[] pathsSnapshot = stemsSnapshot.Select(s => s["path"].ToString()).ToArray();
                    var rolesSnapshot = stemsSnapshot.ToDictionary(s => Path.GetFileName(s["path"].ToString()), s => s["role"].ToString());
                    // With a job id the stems go to the waiting job; without one, to the plain
                    // separation view along with the source file name.
                    Action<List<Dictionary<string, object>>> finish = items =>
                    {
                        if (jobId != null) Call("receivePreparedStems", items, jobId);
                        else Call("separationComplete", items, Path.GetFileNameWithoutExtension(path));
                        TryDeleteDir(job);
                    };
                    // _busyNative was cleared above, so these calls pass their busy check; cloud
                    // stems are converted through ImportFiles, while local stems are already
                    // standard wav and are moved.
                    if (cloud) ImportFiles(pathsSnapshot, rolesSnapshot, finish);
                    else MoveReadyFilesToLibrary(pathsSnapshot, rolesSnapshot, finish, job);
                });
            }
            catch (Exception ex)
            {
                // Clears whatever worker is recorded, as this run's process may not be known here.
                ClearActiveProcess(null);
                bool wasCancelled = _cancelled;
                TestLog($"SEP_ERR cancelled={wasCancelled} ex={ex.Message}");
                if (!wasCancelled) AppLog.Write("split failed: " + ex.Message);
                // A failure clears every job flag and the job folder; a cancel during or after the
                // failure still shows as cancelled.
                RunOnUi(() => { _busyNative = false; _backgroundJob = false; _preparedStemToken = null; UpdateActivity(); DiscardAllStemAudioAfter(30000); TryDeleteDir(job); if (wasCancelled || _cancelled) Call("nativeCancelled"); else Fail(ex.Message); });
            }
        });
    }

    void HandleWorkerLine(string line)
    {
        // Every line, even one that isn't JSON, counts as proof of life for the watchdog.
        NoteWorkerOutput();
        JsonObject obj;
        try { obj = JsonNode.Parse(line) as JsonObject; } catch { return; }
        if (obj == null) return;
        // Handles five kinds: progress and stem peaks go to the page, stemAudio adds a partial
        // stem, "complete" replaces the pending stem list, and "error" replaces the error text, so
        // a worker error wins over stderr later.
        string kind = obj["kind"]?.GetValue<string>();
        if (kind == "progress") Call("nativeProgress", obj["text"]?.GetValue<string>() ?? "Separating…", obj["progress"]?.GetValue<double>() ?? 0.0, _preparedStemToken);
        else if (kind == "stemPeaks") Call("receiveStemProgress", obj, _preparedStemToken);
        else if (kind == "stemAudio")
        {
            // Without a path the line is ignored.
            if (obj["path"]?.GetValue<string>() is not string source) return;
            string token = _preparedStemToken;
            // With no job token the partial file is deleted, since nothing would claim it.
            if (token == null) { try { File.Delete(source); } catch { } return; }
            string id = Guid.NewGuid().ToString().ToUpperInvariant();
            // The partial file moves into the Library under a new id; if the move fails, the file
            // is deleted and the line dropped.
            try { File.Move(source, Path.Combine(Paths.Library, id + ".wav")); }
            catch { try { File.Delete(source); } catch { } return; }
            // The page sees the Library id, never the worker's temporary path.
            obj.Remove("path"); obj["id"] = id;
            RunOnUi(() =>
            {
                // Recorded so DiscardStemAudio and DiscardAllStemAudioAfter can remove it later.
                _lib.PartialStemIds.Add(id);
                if (_backgroundJob)
                {
                    // A background job keeps partial stems from the page until it is promoted.
                    _heldBackgroundPartialChunks.Add((obj, token));
                }
                else Call("receiveStemAudio", obj, token);
            });
        }
        else if (kind == "complete" && obj["stems"] is JsonArray arr)
            _pendingStems = arr.OfType<JsonObject>().Select(LibraryManager.ToDict).ToList();
        else if (kind == "error") _stderrText = obj["text"]?.GetValue<string>() ?? "Unknown separation error";
    }

    void DiscardStemAudio(string id)
    {
        // Only ids recorded as partial stems are deleted; removing from the set first makes a
        // second discard of the same id do nothing.
        if (!_lib.PartialStemIds.Remove(id)) return;
        try { File.Delete(Path.Combine(Paths.Library, id + ".wav")); } catch { }
    }

    void DiscardAllStemAudioAfter(int delayMs)
    {
        // Held chunks are dropped at once; the files behind them are among the ids removed below.
        _heldBackgroundPartialChunks.Clear();
        // Only the partial stems present now are removed after the delay.
        var ids = _lib.PartialStemIds.ToList();
        // The delayed removal runs on the UI thread, where the partial-stem set is changed.
        _ = Task.Delay(delayMs).ContinueWith(_ => RunOnUi(() => { foreach (var id in ids) DiscardStemAudio(id); }));
    }

    void StartDisco(string operation, string sourceId, double bpm = 120, string mode = "groove", int? firstIndex = null, List<double> beatOffsets = null, List<double> beatTimes = null, List<int> anchorBeats = null, List<int> barResets = null, double? gridOrigin = null, List<string> stemIds = null, string jobId = null, bool background = false)
    {
        // Refused while any job, worker or export is active; a background request also needs stem
        // ids and BackgroundAllowed, and gets backgroundDeclined.
        if (_busyNative || _process != null || _exportStream != null
            || (background && ((stemIds?.Count ?? 0) <= 0 || !BackgroundAllowed)))
        { if (background) Call("backgroundDeclined", jobId); return; }
        // The source must be a registered Library track.
        if (!Paths.ValidId(sourceId) || !_lib.Registry.ContainsKey(sourceId)) { Fail("Import a track before finding beats."); return; }
        // The tempo range also applies to "analyse". That is harmless there, because its default
        // bpm of 120 always passes. For example, 29.9 or 240.1 BPM is refused, while 30 and 240
        // are accepted, and NaN or infinity is rejected.
        if ((operation != "analyse" && operation != "warp") || (mode != "groove" && mode != "grid") || double.IsNaN(bpm) || double.IsInfinity(bpm) || bpm < 30 || bpm > 240)
        { Fail("Choose a target tempo between 30 and 240 BPM."); return; }
        // No stem ids means only the source audio is warped.
        if (stemIds == null) stemIds = new List<string>();
        // Stems are allowed only with warp, exactly four, all registered and with audio present;
        // three ids, or stems with "analyse", fail.
        if (stemIds.Count > 0 && (operation != "warp" || stemIds.Count != 4 || !stemIds.All(s => Paths.ValidId(s) && _lib.Registry.ContainsKey(s) && File.Exists(Path.Combine(Paths.Library, s + ".wav")))))
        { Fail("Split the stems again."); return; }
        // The beat analysis lives beside the source as <id>.beats.json.
        string fullSource = Path.Combine(Paths.Library, sourceId + ".wav"), analysis = Path.Combine(Paths.Library, sourceId + ".beats.json");
        // Warping needs an earlier analysis of this source.
        if (operation == "warp" && !File.Exists(analysis)) { Fail("Find the source beats before warping."); return; }
        // State is set on the UI thread before the worker thread starts.
        _busyNative = true; _cancelled = false; _backgroundJob = background;
        UpdateActivity();
        // The first progress text depends on the operation and on whether stems are re-timed.
        Call("nativeProgress", operation == "analyse"
            ? "Finding beats and the musical 1…"
            : stemIds.Count == 0 ? "Warping with Rubber Band R3…" : "Re-timing the stems…", 0.0);
        Task.Run(() =>
        {
            // The job folder is created on the worker thread and always removed in the finally
            // block.
            string job = Path.Combine(Paths.Jobs, Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(job);
                string output = Path.Combine(job, "warped.wav");
                // Both operations pass the input track and the analysis file; warp adds its
                // settings below.
                var psi = CreatePythonStartInfo(Path.Combine(Paths.ResourcesDir, "disco_worker.py"), operation, "--input", fullSource, "--analysis", analysis);
                if (operation == "warp")
                {
                    psi.ArgumentList.Add("--output"); psi.ArgumentList.Add(output);
                    // Tempo is written with the invariant culture, so 128.5 stays "128.5" on any
                    // system locale.
                    psi.ArgumentList.Add("--bpm"); psi.ArgumentList.Add(bpm.ToString(CultureInfo.InvariantCulture));
                    psi.ArgumentList.Add("--mode"); psi.ArgumentList.Add(mode);
                    if (firstIndex.HasValue) { psi.ArgumentList.Add("--first-index"); psi.ArgumentList.Add(firstIndex.Value.ToString()); }
                    // Offsets and anchors are always sent, empty when absent; bar resets, beat
                    // times and the grid origin only when given.
                    var editPayload = new Dictionary<string, object> { ["offsets"] = beatOffsets ?? new(), ["anchors"] = anchorBeats ?? new() };
                    if (barResets is { Count: > 0 }) editPayload["barResets"] = barResets;
                    if (beatTimes is { Count: > 0 }) editPayload["beats"] = beatTimes;
                    if (gridOrigin != null) editPayload["origin"] = gridOrigin.Value;
                    string edits = Path.Combine(job, "grid-edits.json");
                    // Edits go to a file in the job folder rather than onto the command line.
                    File.WriteAllText(edits, Paths.JsonText(editPayload));
                    psi.ArgumentList.Add("--edits"); psi.ArgumentList.Add(edits);
                    // Each stem is paired with an output named by its position, stem-0.wav to
                    // stem-3.wav, which the stem branch below reads back.
                    for (int i = 0; i < stemIds.Count; i++)
                    {
                        psi.ArgumentList.Add("--stem"); psi.ArgumentList.Add(Path.Combine(Paths.Library, stemIds[i] + ".wav"));
                        psi.ArgumentList.Add("--stem-out"); psi.ArgumentList.Add(Path.Combine(job, $"stem-{i}.wav"));
                    }
                }
                // TryAdd keeps a value already in the environment; 300 otherwise.
                psi.Environment.TryAdd("DISCO_PREP_HANG_DUMP", "300");
                // The registered name is used only for the log; the id stands in when there is
                // none.
                string sourceName = _lib.Registry.GetValueOrDefault(sourceId)?.GetValueOrDefault("name")?.ToString() ?? sourceId;
                JsonObject result;
                string stderrText, errorText;
                bool userCancelled, stuck;
                int exitCode;
                // Retried while RetryAfterCrash gives a note: analyse can run up to three times
                // (card, CPU, CPU without the drums helper), warp up to twice.
                while (true)
                {
                    // Each attempt starts with no result and no error text.
                    result = null; errorText = null;
                    AppLog.Write($"{operation} started: {sourceName}{(stemIds.Count > 0 ? " (stems)" : "")}{(background ? " in the background" : "")}{CardText(psi)}");
                    // Every run here is watched, with the operation name in the watchdog log.
                    using var process = StartWorkerProcess(psi, out var stderr, background ? ProcessPriorityClass.Normal : ProcessPriorityClass.BelowNormal, operation);
                    if (_cancelled) KillActiveProcess();
                    string line;
                    // Each line is parsed on its own; lines that aren't JSON are skipped, but
                    // NoteWorkerOutput still counts them.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        NoteWorkerOutput();
                        JsonObject obj;
                        try { obj = JsonNode.Parse(line) as JsonObject; }
                        catch { continue; }
                        if (obj == null) continue;
                        string kind = obj["kind"]?.GetValue<string>();
                        if (kind == "progress")
                            Call("nativeProgress", obj["text"]?.GetValue<string>() ?? "Working…", obj["progress"]?.GetValue<double>() ?? 0.0, jobId);
                        else if (kind == "previewAnalysis" && obj["analysis"] is JsonObject preview)
                            Call("receivePreviewAnalysis", preview, jobId);
                        else if (kind == "analysis" || kind == "warped") result = obj;
                        else if (kind == "error") errorText = obj["text"]?.GetValue<string>() ?? "Audio worker failed";
                    }
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                    ClearActiveProcess(process);
                    lock (stderr) stderrText = stderr.ToString();
                    userCancelled = _cancelled;
                    stuck = _workerStuck;
                    AppLog.Write($"{operation} finished: exit={exitCode} result={(result != null ? "ok" : "none")} cancelled={userCancelled}" + (stuck ? " stuck=True" : "") + (errorText != null ? "\r\n  error: " + errorText : "") + (string.IsNullOrWhiteSpace(stderrText) ? "" : "\r\n  " + stderrText.Trim().Replace("\n", "\n  ")));
                    // A cancel stops here, before any retry, and is reported as cancelled by the
                    // catch block.
                    if (userCancelled) throw new InvalidOperationException("Cancelled");
                    if (exitCode != 0 && RetryAfterCrash(psi, operation, exitCode, stuck) is string backoffNote)
                    {
                        Call("nativeProgress", backoffNote, 0.0, jobId);
                        continue;
                    }
                    break;
                }
                // Needs exit code 0 and a final analysis or warped line; otherwise the worker's
                // error line is preferred over stderr.
                if (exitCode != 0 || result == null)
                {
                    string help = errorText ?? stderrText;
                    string friendly = AppLog.FailureMessage(help, exitCode, stuck);
                    // A known failure becomes a plain message; otherwise the last 1000 characters
                    // of the raw text are shown.
                    if (friendly != null) throw new InvalidOperationException(friendly);
                    if (help.Length > 1000) help = help[^1000..];
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(help) ? "The local beat/warp worker did not complete." : help);
                }
                if (operation == "analyse")
                {
                    // A result without its analysis object fails the job.
                    var grid = result["analysis"] ?? throw new InvalidOperationException("Missing beat grid");
                    // Only the beat count and tempo are logged.
                    AppLog.Write($"analyse result: {(grid["beats"] as JsonArray)?.Count ?? 0} beats, {ReadDouble(grid["bpm"])?.ToString("0.0", CultureInfo.InvariantCulture) ?? "?"} BPM");
                    // The beat grid goes to the page with its job id; nothing is written to the
                    // registry here.
                    RunOnUi(() => { _busyNative = false; UpdateActivity(); Call("receiveAnalysis", grid, jobId); });
                }
                else if (stemIds.Count > 0)
                {
                    // Re-timing needs the worker's metadata and all four outputs; one missing file
                    // fails the job.
                    if (result["metadata"] == null) throw new InvalidOperationException("Missing re-timed stems");
                    // Move every re-timed stem into the Library, then register them all at once.
                    // The original stems are left as they were.
                    var entries = new List<Dictionary<string, object>>();
                    // Each re-timed stem gets a new id and copies its original's name and role,
                    // with gain reset to 0.
                    for (int i = 0; i < stemIds.Count; i++)
                    {
                        string newFile = Path.Combine(job, $"stem-{i}.wav");
                        if (!File.Exists(newFile)) throw new InvalidOperationException("Missing re-timed stems");
                        string newId = Guid.NewGuid().ToString().ToUpperInvariant();
                        // Moving with overwrite replaces any file already at the new id's path.
                        File.Move(newFile, Path.Combine(Paths.Library, newId + ".wav"), true);
                        var oldEntry = _lib.Registry.GetValueOrDefault(stemIds[i]);
                        entries.Add(new Dictionary<string, object>
                        {
                            ["id"] = newId,
                            ["name"] = oldEntry?.GetValueOrDefault("name")?.ToString() ?? "Stem",
                            ["role"] = oldEntry?.GetValueOrDefault("role")?.ToString() ?? "Backing",
                            ["gain"] = 0
                        });
                    }
                    RunOnUi(() =>
                    {
                        _busyNative = false; _backgroundJob = false; UpdateActivity();
                        // A cancel after the moves deletes the new files and registers nothing.
                        if (_cancelled) { DeleteMovedStems(entries); Call("nativeCancelled"); return; }
                        // All stems are registered together and the registry is written once.
                        foreach (var stem in entries) _lib.Registry[stem["id"].ToString()] = stem;
                        _lib.WriteRegistry();
                        Call("receivePreparedStems", entries, jobId);
                    });
                }
                else
                {
                    // A plain warp needs metadata and the output file.
                    var meta = result["metadata"] ?? throw new InvalidOperationException("Missing warped audio");
                    if (!File.Exists(output)) throw new InvalidOperationException("Missing warped audio");
                    // The warped audio becomes a new Library entry beside the source.
                    string warpedId = Guid.NewGuid().ToString().ToUpperInvariant();
                    // The warped audio gets its own id; the source entry and file stay as they
                    // were.
                    File.Move(output, Path.Combine(Paths.Library, warpedId + ".wav"), true);
                    var srcEntry = _lib.Registry.GetValueOrDefault(sourceId);
                    string srcName = srcEntry?.GetValueOrDefault("name")?.ToString() ?? "Track";
                    var entry = new Dictionary<string, object>
                    {
                        ["id"] = warpedId, ["name"] = srcName + " — warped", ["role"] = "Backing", ["gain"] = 0
                    };
                    // Registration and the page notice happen on the UI thread.
                    RunOnUi(() =>
                    {
                        _lib.Registry[warpedId] = entry;
                        _lib.WriteRegistry();
                        _busyNative = false; UpdateActivity();
                        Call("receiveWarped", new[] { entry }, meta, jobId);
                    });
                }
            }
            catch (Exception ex)
            {
                // Clears whatever worker is recorded, then resets the job flags on the UI thread.
                ClearActiveProcess(null);
                bool wasCancelled = _cancelled;
                TestLog($"DISCO_ERR {operation} cancelled={wasCancelled} ex={ex.Message}");
                if (!wasCancelled) AppLog.Write(operation + " failed: " + ex.Message);
                // Cancellation seen during the run or later is reported as cancelled; any other
                // error is shown.
                RunOnUi(() => { _busyNative = false; _backgroundJob = false; UpdateActivity(); if (wasCancelled || _cancelled) Call("nativeCancelled"); else Fail(ex.Message); });
            }
            finally { TryDeleteDir(job); }
        });
    }

    // Builds a DJ edit from the four separated stems and adds the results to the Library.
    void StartDjEdit(JsonObject m)
    {
        // Every refusal and failure here goes back as djEditFailed with the job id, not as a
        // general error.
        string jobId = m["jobID"]?.GetValue<string>();
        if (_busyNative || _process != null || _exportStream != null)
        {
            Call("djEditFailed", "Wait for the current job to finish.", jobId);
            return;
        }
        // Exactly four stems are required.
        if (m["stems"] is not JsonArray stems || stems.Count != 4)
        {
            Call("djEditFailed", "Split the stems first.", jobId);
            return;
        }
        double? bpm = m["bpm"]?.GetValue<double>();
        double? downbeat = m["downbeat"]?.GetValue<double>();
        int? bars = m["bars"]?.GetValue<int>();
        string configJson = (m["config"] as JsonObject)?.ToJsonString();
        string requested = m["variant"]?.GetValue<string>();
        // Unknown variants fall back to "auto", but only a config object makes them valid: "loop"
        // with a config runs auto plus that config, and "loop" without one is refused.
        bool knownVariant = requested is "auto" or "beats" or "fill" or "intro" or "full";
        string variant = knownVariant ? requested : "auto";
        if (bpm == null || downbeat == null || bars == null || (configJson == null && !knownVariant))
        {
            Call("djEditFailed", "Split the stems first.", jobId);
            return;
        }
        var stemList = new List<(string Id, string Role)>();
        var paths = new Dictionary<string, string>();
        // Each stem needs a registered id, audio on disk and one of the four roles; paths are
        // keyed by role, so a repeated role keeps the last path.
        foreach (var stem in stems.OfType<JsonObject>())
        {
            string stemId = stem["id"]?.GetValue<string>();
            string role = stem["role"]?.GetValue<string>();
            if (!Paths.ValidId(stemId) || !_lib.Registry.ContainsKey(stemId) || role is not ("drums" or "bass" or "other" or "vocals"))
            {
                Call("djEditFailed", "Split the stems again.", jobId);
                return;
            }
            string stemPath = Path.Combine(Paths.Library, stemId + ".wav");
            if (!File.Exists(stemPath))
            {
                Call("djEditFailed", "Split the stems again.", jobId);
                return;
            }
            stemList.Add((stemId, role));
            paths[role] = stemPath;
        }
        // Outro defaults on, bass and now default off.
        bool outro = m["outro"]?.GetValue<bool>() ?? true;
        bool bass = m["bass"]?.GetValue<bool>() ?? false;
        bool now = m["now"]?.GetValue<bool>() ?? false;
        double? firstBeat = ReadDouble(m["firstBeat"]);
        double? outroOrigin = ReadDouble(m["outroOrigin"]);
        double? outroAt = ReadDouble(m["outroAt"]);
        // The busy flag is set before the worker thread starts.
        _busyNative = true; _cancelled = false; UpdateActivity();
        Task.Run(() =>
        {
            string job = Path.Combine(Paths.Jobs, Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(job);
                // Numbers are written with the invariant culture; flags go as "1" or "0".
                var psi = CreatePythonStartInfo(Path.Combine(Paths.ResourcesDir, "dj_edit.py"),
                    "--bpm", bpm.Value.ToString(CultureInfo.InvariantCulture),
                    "--downbeat", downbeat.Value.ToString(CultureInfo.InvariantCulture),
                    "--bars", bars.Value.ToString(),
                    "--variant", variant,
                    "--outro", outro ? "1" : "0",
                    "--bass", bass ? "1" : "0",
                    "--out-dir", job);
                // The first beat is passed only when finite and zero or more.
                if (firstBeat is double beatStart && !double.IsNaN(beatStart) && !double.IsInfinity(beatStart) && beatStart >= 0)
                {
                    psi.ArgumentList.Add("--first-beat"); psi.ArgumentList.Add(beatStart.ToString(CultureInfo.InvariantCulture));
                }
                // The outro origin and outro time are passed only when finite and after the
                // downbeat: with a downbeat of 12.0, an outroAt of 8.0 is left out.
                if (outroOrigin is double origin && !double.IsNaN(origin) && !double.IsInfinity(origin) && origin > downbeat.Value)
                {
                    psi.ArgumentList.Add("--outro-origin"); psi.ArgumentList.Add(origin.ToString(CultureInfo.InvariantCulture));
                }
                if (outroAt is double outroTime && !double.IsNaN(outroTime) && !double.IsInfinity(outroTime) && outroTime > downbeat.Value)
                {
                    psi.ArgumentList.Add("--outro-at"); psi.ArgumentList.Add(outroTime.ToString(CultureInfo.InvariantCulture));
                }
                // A config object goes to the worker as a file in the job folder.
                if (!string.IsNullOrEmpty(configJson))
                {
                    string configFile = Path.Combine(job, "dj-config.json");
                    File.WriteAllText(configFile, configJson);
                    psi.ArgumentList.Add("--config"); psi.ArgumentList.Add(configFile);
                }
                // Stems are passed in a fixed role order as role=path.
                foreach (string part in new[] { "drums", "bass", "other", "vocals" })
                {
                    psi.ArgumentList.Add("--stem"); psi.ArgumentList.Add(part + "=" + paths[part]);
                }
                // "now" raises the priority to Normal; there is no watchdog for this worker.
                using (var process = StartWorkerProcess(psi, out var stderr, now ? ProcessPriorityClass.Normal : ProcessPriorityClass.BelowNormal))
                {
                    if (_cancelled) KillActiveProcess();
                    // All output is read before the exit wait, so a full pipe can't stall the
                    // worker.
                    string stdout = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    int exitCode = process.ExitCode;
                    ClearActiveProcess(process);
                    JsonObject result = null;
                    string errorText = null;
                    // Each non-empty line is parsed; the last result and last error lines win, and
                    // bad lines are skipped.
                    foreach (string line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        try
                        {
                            if (JsonNode.Parse(line) is not JsonObject obj) continue;
                            string kind = obj["kind"]?.GetValue<string>();
                            if (kind == "result") result = obj;
                            else if (kind == "error") errorText = obj["text"]?.GetValue<string>();
                        }
                        catch { }
                    }
                    // A cancel is checked only after the worker ends.
                    if (_cancelled) throw new InvalidOperationException("Cancelled");
                    // Needs exit code 0 and a files object mapping role to path; the error line,
                    // then stderr, then a generic message explains a failure.
                    if (exitCode != 0 || result?["files"] is not JsonObject files)
                        throw new InvalidOperationException(errorText ?? (stderr.Length > 0 ? stderr.ToString() : "The DJ intro could not be built."));
                    var entries = new List<Dictionary<string, object>>();
                    // New entries follow the order of the stems sent, copying each original's name
                    // and role.
                    foreach (var (oldId, role) in stemList)
                    {
                        string file = files[role]?.GetValue<string>();
                        if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new InvalidOperationException("Missing DJ edit audio");
                        string newId = Guid.NewGuid().ToString().ToUpperInvariant();
                        // Moved without overwrite, so an existing file at the new path fails the
                        // job.
                        File.Move(file, Path.Combine(Paths.Library, newId + ".wav"));
                        var oldEntry = _lib.Registry.GetValueOrDefault(oldId);
                        entries.Add(new Dictionary<string, object>
                        {
                            ["id"] = newId,
                            ["name"] = oldEntry?.GetValueOrDefault("name")?.ToString() ?? role,
                            ["role"] = oldEntry?.GetValueOrDefault("role")?.ToString() ?? "Backing",
                            ["gain"] = 0
                        });
                    }
                    RunOnUi(() =>
                    {
                        foreach (var entry in entries)
                        {
                            string entryId = entry["id"].ToString();
                            _lib.Registry[entryId] = entry;
                            // The new ids are also recorded as DJ edit audio in the library.
                            _lib.DjEditIds.Add(entryId);
                        }
                        _lib.WriteRegistry();
                        _busyNative = false; UpdateActivity();
                        // The analysis and edit objects default to empty objects when the result
                        // lacks them.
                        Call("receiveDJEdit", entries, result["analysis"] ?? new JsonObject(), result["edit"] ?? new JsonObject(), jobId);
                    });
                }
            }
            catch (Exception ex)
            {
                ClearActiveProcess(null);
                RunOnUi(() => { _busyNative = false; UpdateActivity(); Call("djEditFailed", ex.Message, jobId); });
            }
            finally { TryDeleteDir(job); }
        });
    }

    void HandleExportChosen(JsonObject m)
    {
        // A second export while one is open gets exportBusy.
        if (_exportStream != null) { Call("exportBusy"); return; }
        if (!TrialAllowsExport()) return;
        string format = m["format"]?.GetValue<string>() ?? "wav";
        // Unsupported formats are ignored without a message.
        if (format != "wav" && format != "aiff" && format != "flac" && format != "mp3") return;
        // Options and name are captured now, before any waiting.
        string opts = m["options"]?.ToJsonString(), name = m["name"]?.GetValue<string>() ?? "Track";
        // Hold off background work while the export destination is chosen.
        _backgroundHoldUntil = DateTime.UtcNow.AddSeconds(20);
        // A background job is stopped first; an idle app opens the dialog at once; a foreground
        // job is waited on.
        if (_backgroundJob)
            YieldBackgroundAsync(() => { if (_exportStream == null) { _exportOptions = opts; ChooseExport(name, format); } }, "exportBusy");
        else if (!_busyNative) { _exportOptions = opts; ChooseExport(name, format); }
        else
        {
            Call("exportWaiting");
            // Wait up to 1200 × 100 ms for the current job to finish.
            _ = Task.Run(async delegate
            {
                // Waits up to 1200 × 100 ms, two minutes, on a pool thread.
                for (int i = 0; _busyNative && i < 1200; i++) await Task.Delay(100);
                // The dialog opens on the UI thread, and only if no export opened meanwhile; a job
                // still busy after the wait gives exportBusy.
                if (!_busyNative) RunOnUi(delegate { if (_exportStream == null) { _exportOptions = opts; ChooseExport(name, format); } });
                else Call("exportBusy");
            });
        }
    }

    void ChooseExport(string name, string format = "wav")
    {
        // The export and trial checks are repeated, as this can run later than the click.
        if (_exportStream != null) return;
        if (!TrialAllowsExport()) return;
        _exportFormat = format;
        string destination;
        // --export-dir skips the dialog and writes straight to that folder under the track's safe
        // name.
        if (!string.IsNullOrEmpty(ExportDirOverride))
        {
            Directory.CreateDirectory(ExportDirOverride);
            destination = Path.Combine(ExportDirOverride, Paths.SafeName(name, "Track") + "." + format);
        }
        else
        {
            using var dialog = new SaveFileDialog
            {
                FileName = Paths.SafeName(name, "Track") + "." + format,
                DefaultExt = format,
                Filter = format.ToUpperInvariant() + " audio|*." + format
            };
            // Cancelling the dialog leaves no export state behind.
            if (dialog.ShowDialog() != DialogResult.OK) return;
            destination = dialog.FileName;
        }
        try
        {
            // The temporary file sits beside the destination, so the final File.Move is a rename
            // within one folder.
            string temp = Path.Combine(Path.GetDirectoryName(destination), $".finishline-{Guid.NewGuid():N}.wav");
            _exportStream = File.Create(temp);
            _exportTemp = temp;
            _exportDestination = destination;
            // Tells the page to start sending chunks.
            Call("beginExport");
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    void AbortExport()
    {
        // Safe to call with nothing open; every export field is cleared and the temporary file
        // deleted.
        try { _exportStream?.Dispose(); } catch { }
        _exportStream = null; _exportOptions = null;
        if (_exportTemp != null) { try { File.Delete(_exportTemp); } catch { } }
        _exportTemp = _exportDestination = null;
    }

    void FinishExport()
    {
        // Plain wav with no options uses the chunks as the final file; anything else goes through
        // the encoder.
        if (_exportFormat != "wav" || _exportOptions != null) { FinishEncodedExport(); return; }
        try
        {
            // All three export fields must be set, or the export aborts with a message.
            if (_exportStream == null || _exportTemp == null || _exportDestination == null) throw new InvalidOperationException("No export destination");
            // Flushed to disk and closed before the move, so the destination gets every chunk.
            _exportStream.Flush(true); _exportStream.Dispose(); _exportStream = null;
            // Replaces any file already at the destination.
            File.Move(_exportTemp, _exportDestination, true);
            string exportDestination = _exportDestination;
            _exportTemp = null;
            _exportDestination = null;
            // RecordExport's return value is sent as the new export list.
            Call("receiveExports", _lib.RecordExport(exportDestination, "mix"));
            RecordTrialExport();
            Call("exportDone", Path.GetFileName(exportDestination));
        }
        catch (Exception ex) { AbortExport(); Fail("Could not save the export: " + ex.Message); }
    }

    void FinishEncodedExport(string warpedSource = null)
    {
        // Nothing is aborted on this early return; the message is the only effect.
        if (_exportStream == null || _exportTemp == null || _exportDestination == null) { Fail("Missing export destination"); return; }
        // Captured locally, because the fields are cleared later on the UI thread.
        string format = _exportFormat, scratch = _exportTemp, destination = _exportDestination;
        // A unique encoder output name per operation.
        string encoded = Path.Combine(Path.GetDirectoryName(destination), $".disco-export-{Guid.NewGuid():N}.{format}");
        try
        {
            // The chunk file is closed before encoding; a failure here aborts the export.
            _exportStream.Flush(true);
            _exportStream.Dispose();
            _exportStream = null;
        }
        catch (Exception ex) { AbortExport(); Fail(ex.Message); return; }
        // A warped source replaces the chunks as input; missing options become an empty JSON
        // object.
        string input = warpedSource ?? scratch, options = _exportOptions ?? "{}";
        // The export destination stays set during encoding, which keeps BackgroundAllowed false.
        _busyNative = true; _cancelled = false; UpdateActivity();
        Call("encodingProgress", format.ToUpperInvariant());
        Task.Run(() =>
        {
            try
            {
                // The encoder gets the input, a temporary output beside the destination, the
                // format, the options and the final path.
                var psi = CreatePythonStartInfo(Path.Combine(Paths.ResourcesDir, "encode_audio.py"), input, encoded, format, options, destination);
                // Marks the input as a Library file rather than the page's rendered chunks.
                if (warpedSource != null) psi.ArgumentList.Add("--warped-source");
                // The encoder also gets the DJ metadata environment.
                ApplyDjEnvironment(psi);
                using var process = StartWorkerProcess(psi, out var stderr, ProcessPriorityClass.BelowNormal);
                // Output is read before the exit wait; there is no watchdog.
                string stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                int exitCode = process.ExitCode;
                ClearActiveProcess(process);
                if (_cancelled) throw new InvalidOperationException("Export cancelled.");
                if (exitCode != 0) throw new InvalidOperationException("Encoding failed. " + stderr.ToString());
                JsonNode encodeDj = null;
                // Output that isn't JSON simply means no dj field.
                try { encodeDj = (JsonNode.Parse(stdout) as JsonObject)?["dj"]; } catch { }
                // The encoded file replaces the destination, and the scratch chunk file is
                // removed.
                File.Move(encoded, destination, true);
                try { File.Delete(scratch); } catch { }
                RunOnUi(() =>
                {
                    _exportTemp = _exportDestination = null; _exportOptions = null;
                    _busyNative = false; UpdateActivity();
                    Call("receiveExports", _lib.RecordExport(destination, "mix"));
                    RecordTrialExport();
                    // The page gets the file name and the dj object, or an empty object.
                    Call("exportDone", Path.GetFileName(destination), encodeDj ?? new JsonObject());
                });
            }
            catch (Exception ex)
            {
                ClearActiveProcess(null);
                // A failure removes the encoder output, then AbortExport deletes the chunk file
                // and clears the export.
                try { File.Delete(encoded); } catch { }
                RunOnUi(() => { AbortExport(); _busyNative = false; UpdateActivity(); Fail(ex.Message); });
            }
        });
    }

    void ExportStemsDialog(List<string> ids, string name)
    {
        // An empty id list does nothing.
        if (ids.Count == 0) return;
        if (!TrialAllowsExport()) return;
        using var dialog = new FolderBrowserDialog { Description = "Choose where to save the stems" };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        try
        {
            // The UTC time stamp uses hyphens instead of colons, so it can be part of a folder
            // name.
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ssZ");
            string destination = Path.Combine(dialog.SelectedPath, Paths.SafeName(name, "Disco Prep") + " stems " + stamp);
            Directory.CreateDirectory(destination);
            // Files are numbered in the order of the ids: the first becomes "01 <name>.wav" and
            // the second "02 <name>.wav", overwriting any same-named file.
            for (int i = 0; i < ids.Count; i++)
            {
                // An invalid or unregistered id stops the export with a message.
                if (!Paths.ValidId(ids[i]) || !_lib.Registry.TryGetValue(ids[i], out var stem)) throw new InvalidOperationException("Missing source stem");
                string sourceName = Paths.SafeName(stem.GetValueOrDefault("name")?.ToString(), "Stem");
                File.Copy(Path.Combine(Paths.Library, ids[i] + ".wav"), Path.Combine(destination, $"{i + 1:00} {sourceName}.wav"), true);
            }
            // The folder is recorded as a stems export and counts once against the trial.
            Call("receiveExports", _lib.RecordExport(destination, "stems"));
            RecordTrialExport();
            Paths.OpenInExplorer(destination);
        }
        catch (Exception ex) { Fail("Stem export failed: " + ex.Message); }
    }

    // Exports each listed mix's stems into its own folder under one chosen location.
    // Stems whose audio is missing are skipped.
    void ExportMixStems(JsonArray groups)
    {
        // One trial check covers every group, while each group exported counts as a separate trial
        // export below.
        if (!TrialAllowsExport()) return;
        using var dialog = new FolderBrowserDialog { Description = $"Choose where to put the stems for {groups.Count} track{(groups.Count == 1 ? "" : "s")}." };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        int exported = 0;
        foreach (var group in groups.OfType<JsonObject>())
        {
            // Invalid ids are dropped, and stems whose audio file is missing are skipped.
            var ids = ReadStringArray(group["ids"]).Where(Paths.ValidId).ToList();
            var names = ReadStringArray(group["names"]);
            var parts = ids.Select(id => (Id: id, Path: Path.Combine(Paths.Library, id + ".wav")))
                .Where(x => File.Exists(x.Path)).ToList();
            // A group with no audio left creates no folder.
            if (parts.Count == 0) continue;
            // Paths.UniquePath picks the folder path under the chosen location, from the group's
            // name and " stems".
            string destination = Paths.UniquePath(dialog.SelectedPath, Paths.SafeName(group["name"]?.GetValue<string>(), "Track") + " stems", "");
            try
            {
                Directory.CreateDirectory(destination);
                for (int i = 0; i < parts.Count; i++)
                {
                    // The stem name comes from the same position in the names list as the id in
                    // the filtered id list; with no name there, "Stem" is used.
                    int j = ids.IndexOf(parts[i].Id);
                    string stemName = j >= 0 && j < names.Count ? names[j] : "Stem";
                    File.Copy(parts[i].Path, Path.Combine(destination, $"{i + 1:00} {Paths.SafeName(stemName, "Stem")}.wav"));
                }
                _lib.RecordExport(destination, "stems");
                exported++;
            }
            catch (Exception ex) { Fail("Stem export failed: " + ex.Message); return; }
        }
        // Export list, trial count and summary go out after the loop.
        Call("receiveExports", _lib.GetExportsWithExists());
        if (exported > 0) RecordTrialExport(exported);
        Call("mixStemsExported", exported);
        Paths.OpenInExplorer(dialog.SelectedPath);
    }

    void SendTestExportInfo(string reportPath, string referenceId)
    {
        // Reads the export the test wrote beside the report.
        string exportPath = Path.Combine(Path.GetDirectoryName(reportPath)!, "export-smoke.wav");
        using var reader = new AudioFileReader(exportPath);
        int channels = reader.WaveFormat.Channels;
        // The reader gives 32-bit float samples, so frames are bytes divided by 4 × channels:
        // 1,764,000 bytes of stereo are 220,500 frames.
        long frames = reader.Length / (4 * channels);
        // Measures the last 22050 frames, or the whole file when shorter.
        int tailFrames = (int)Math.Min(frames, 22050);
        reader.Position = (frames - tailFrames) * 4L * channels;
        var tail = new float[tailFrames * channels];
        int read = reader.Read(tail, 0, tail.Length);
        double tailEnergy = 0;
        // Tail energy is the sum of squared samples over the tail.
        for (int i = 0; i < read; i++) tailEnergy += (double)tail[i] * tail[i];
        var info = new Dictionary<string, object> { ["frames"] = frames, ["tailEnergy"] = tailEnergy };
        // A valid reference id adds a comparison against that Library file.
        if (!string.IsNullOrEmpty(referenceId) && Paths.ValidId(referenceId))
        {
            string referencePath = Path.Combine(Paths.Library, referenceId + ".wav");
            using var reference = new AudioFileReader(referencePath);
            // The export must match the reference in length and channel count.
            if (reference.Length / (4 * reference.WaveFormat.Channels) != frames || reference.WaveFormat.Channels != channels)
                throw new InvalidOperationException("Warp export does not match source length or channels.");
            // Exporting applies one normalization gain before PCM16. Measure the source
            // maximum first, then compare the exported rendered track with that reference.
            float maxPeak = 0;
            // Scans the reference for its largest absolute sample, a block at a time.
            var buffer = new float[44100 * channels];
            int n;
            while ((n = reference.Read(buffer, 0, buffer.Length)) > 0)
                for (int j = 0; j < n; j++) maxPeak = Math.Max(maxPeak, Math.Abs(buffer[j]));
            // Only a peak above 1 lowers the gain, to just under 1/peak: a peak of 2.0 gives about
            // 0.5, reported as about −6.02 dB, while a peak of 0.8 leaves the gain at 1 and 0 dB.
            float gain = maxPeak > 1 ? 0.99999976f / maxPeak : 1.0f;
            float referenceError = 0;
            // Both readers restart at the beginning and are read side by side.
            reference.Position = 0; reader.Position = 0;
            var actual = new float[buffer.Length];
            while ((n = reference.Read(buffer, 0, buffer.Length)) > 0)
            {
                int got = reader.Read(actual, 0, n);
                // The error is the largest gap between the scaled reference and the export over
                // the samples both returned.
                for (int j = 0; j < Math.Min(n, got); j++) referenceError = Math.Max(referenceError, Math.Abs(buffer[j] * gain - actual[j]));
            }
            info["referenceError"] = referenceError;
            info["warpPeak"] = maxPeak;
            // The applied gain is reported in decibels as 20·log10(gain).
            info["exportGainDB"] = 20 * Math.Log10(gain);
        }
        Call("receiveExportInfo", info);
    }

    void ApplyDjEnvironment(ProcessStartInfo psi)
    {
        // Test runs get their own empty VirtualDJ home.
        psi.Environment["DISCO_PREP_SUPPORT"] = Paths.Support;
        // Only test runs get the private home, an empty database and a not-running flag; normal
        // runs pass just the Support folder.
        if (Paths.IsTestRun)
        {
            string home = Path.Combine(Paths.Support, "vdj-home"), db = Path.Combine(home, "Documents", "VirtualDJ", "database.xml");
            // The empty database is created once and kept for later test runs.
            if (!File.Exists(db))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(db)!);
                File.WriteAllText(db, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<VirtualDJ_Database Version=\"2024\">\n</VirtualDJ_Database>\n");
            }
            psi.Environment["DISCO_PREP_VDJ_HOME"] = home;
            psi.Environment["DISCO_PREP_VDJ_RUNNING"] = "0";
        }
    }

    void EnqueueSave(JsonObject state, bool quiet)
    {
        // The lock makes appending to the chain safe from any thread.
        lock (_saveLock)
            _saveChain = _saveChain.ContinueWith(_ =>
            {
                // ContinueWith runs even after a failed save, so one failure doesn't block later
                // saves.
                try
                {
                    _lib.PersistSession(state);
                    // Quiet saves skip refreshing the mix list.
                    if (!quiet) RunOnUi(() => Call("receiveMixes", _lib.ListMixes()));
                }
                catch (Exception ex) { Fail("Could not save this mix: " + ex.Message); }
            }, TaskScheduler.Default);
    }

    // Moves the separated stems into the Library and registers them.
    void MoveReadyFilesToLibrary(string[] paths, Dictionary<string, string> roles, Action<List<Dictionary<string, object>>> completion, string job)
    {
        // Runs only when no job is busy; StartSeparation clears the flag just before calling.
        if (_busyNative) return;
        _busyNative = true; _cancelled = false; UpdateActivity();
        Task.Run(() =>
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    // A missing stem throws, and every stem already moved is deleted in the catch.
                    string source = paths[i];
                    if (!File.Exists(source)) throw new FileNotFoundException("Missing separated stem.", source);
                    string id = Guid.NewGuid().ToString().ToUpperInvariant();
                    string dest = Path.Combine(Paths.Library, id + ".wav");
                    // Moved with overwrite; each stem gets a new upper-case GUID.
                    File.Move(source, dest, true);
                    var entry = new Dictionary<string, object> { ["id"] = id, ["name"] = Path.GetFileNameWithoutExtension(source), ["gain"] = 0 };
                    // Roles are looked up by the stem's file name.
                    if (roles != null && roles.TryGetValue(Path.GetFileName(source), out string moveRole)) entry["role"] = moveRole;
                    result.Add(entry);
                }
                RunOnUi(() =>
                {
                    _busyNative = false; _backgroundJob = false; UpdateActivity();
                    // A cancel after the moves deletes the moved files and the job folder, and
                    // registers nothing.
                    if (_cancelled) { DeleteMovedStems(result); TryDeleteDir(job); Call("nativeCancelled"); return; }
                    foreach (var stem in result) _lib.Registry[stem["id"].ToString()] = stem;
                    _lib.WriteRegistry();
                    // The completion removes the job folder on success.
                    completion(result);
                });
            }
            catch (Exception ex)
            {
                DeleteMovedStems(result);
                TryDeleteDir(job);
                RunOnUi(() => { _busyNative = false; _backgroundJob = false; UpdateActivity(); if (_cancelled) Call("nativeCancelled"); else Fail(ex.Message); });
            }
        });
    }

    static void DeleteMovedStems(IEnumerable<Dictionary<string, object>> stems)
    {
        foreach (var stem in stems)
        {
            // Each stem's Library file is deleted by id; failures are ignored.
            try { File.Delete(Path.Combine(Paths.Library, stem["id"]?.ToString() + ".wav")); } catch { }
        }
    }

    void CheckVirtualDjExit()
    {
        // Without pending metadata there is nothing to check, and the running state is reset.
        if (!File.Exists(Path.Combine(Paths.Support, "virtualdj-pending.json"))) { _vdjWasRunning = false; return; }
        // Skips this tick if the previous check is still running.
        if (Interlocked.Exchange(ref _vdjChecking, 1) != 0) return;
        Task.Run(() =>
        {
            try
            {
                bool running = false;
                // Both process names count as VirtualDJ running; each process handle is released
                // at once.
                foreach (string name in new[] { "virtualdj", "virtualdj8" })
                {
                    var processes = Process.GetProcessesByName(name);
                    if (processes.Length > 0) running = true;
                    foreach (var process in processes) { try { process.Dispose(); } catch { } }
                }
                // Pending metadata is written once VirtualDJ is not running, a little later
                // right after it has just exited.
                if (!running) _ = Task.Delay(_vdjWasRunning ? 1500 : 200).ContinueWith(_ => FlushVirtualDj());
                // Remembered so the next tick knows whether VirtualDJ has just exited.
                _vdjWasRunning = running;
            }
            catch { }
            finally { Interlocked.Exchange(ref _vdjChecking, 0); }
        });
    }

    void FlushVirtualDj()
    {
        // Runs only while a pending metadata file exists.
        if (!File.Exists(Path.Combine(Paths.Support, "virtualdj-pending.json"))) return;
        // One flush at a time; a second request while one runs returns at once.
        if (Interlocked.Exchange(ref _vdjFlushing, 1) != 0) return;
        Task.Run(() =>
        {
            try
            {
                // The metadata script's flush command gets the same DJ environment as encoding.
                var psi = CreatePythonStartInfo(Path.Combine(Paths.ResourcesDir, "dj_metadata.py"), "flush-virtualdj");
                ApplyDjEnvironment(psi);
                using (var process = Process.Start(psi))
                {
                    // If no process started, nothing happens and the guard is released in the
                    // finally block.
                    if (process == null) return;
                    // Stderr is drained too, so the script can't block on a full pipe.
                    _ = process.StandardError.ReadToEndAsync();
                    // Standard output is read to the end before waiting for exit.
                    string stdout = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // The script prints a JSON object with an added count; non-JSON output throws
                    // and is swallowed.
                    int added = (JsonNode.Parse(stdout) as JsonObject)?["added"]?.GetValue<int>() ?? 0;
                    if (added > 0) Call("virtualdjAdded", added);
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _vdjFlushing, 0); }
        });
    }

    // Crash recovery shared by the Python workers. A crashed (or stuck) first attempt is
    // retried once without the graphics card, and the card stays off on this PC. Beat
    // finding that crashes on the CPU too is retried once more without the drums helper.
    static string RetryAfterCrash(ProcessStartInfo psi, string operation, int exitCode, bool stuck = false)
    {
        // "Abnormal" means a crash exit code from AppLog.Crashed or a watchdog kill.
        bool abnormal = AppLog.Crashed(exitCode) || stuck;
        // Exit code 86 means the graphics card gave broken results; it is retried like a crash.
        bool distrust = exitCode == GraphicsCard.BadResultsExit;
        // Ordinary failures, with neither a crash nor bad card results, are not retried.
        if (!abnormal && !distrust) return null;
        // The exit code is shown as unsigned hex: −1 becomes "code 0xFFFFFFFF".
        string code = $"code 0x{(uint)exitCode:X8}";
        // A CPU-forced failure means the CPU path itself dies.
        if (!psi.Environment.TryGetValue("DISCO_PREP_ONNX_CPU", out string forced) || forced != "1")
        {
            // First rung: the note names the cause, the card is turned off for this PC, and the
            // worker reruns on the CPU without the card settings.
            string note = distrust ? "the graphics card gave broken results" : stuck ? "the audio engine got stuck" : "the audio engine crashed (" + code + ")";
            AppLog.Write($"{operation}: {note}; running it again without the graphics card, and keeping the card off on this PC");
            GraphicsCard.TurnOff(note + " during " + operation);
            // Changing psi in place makes the caller's next loop use the CPU settings.
            psi.Environment["DISCO_PREP_ONNX_CPU"] = "1";
            psi.Environment.Remove("DISCO_PREP_GPU_MODELS");
            psi.Environment.Remove("DISCO_PREP_GPU_RESTART");
            return "Trying again without the graphics card…";
        }
        // Last rung: drop the drum helper entirely.
        if (abnormal && operation == "analyse" && !psi.Environment.ContainsKey("SLEEVE_DISABLE_DRUM_BEATS"))
        {
            // Second rung, for analyse only after an abnormal end: the drums helper is disabled,
            // and a third failure gets null.
            AppLog.Write($"{operation}: the audio engine {(stuck ? "got stuck" : "crashed")} on the CPU too ({code}); finding the beats again without the drums helper");
            psi.Environment["SLEEVE_DISABLE_DRUM_BEATS"] = "1";
            return "Trying again with the simpler beat finder…";
        }
        // Any failure beyond the last rung, or bad card results on the CPU, ends the retries.
        return null;
    }

    ProcessStartInfo CreatePythonStartInfo(string scriptPath, params string[] args)
    {
        // Every worker starts the bundled Python with output redirected and read as UTF-8 without
        // a BOM.
        var psi = new ProcessStartInfo(Paths.PythonExe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
        };
        psi.ArgumentList.Add("-I"); // embedded runtime: no user site-packages or ambient paths
        psi.ArgumentList.Add("-B"); // never write bytecode into the bundle
        // The fault handler prints a Python traceback to stderr on a hard crash, which ends up in
        // the captured error text.
        psi.ArgumentList.Add("-X");
        psi.ArgumentList.Add("faulthandler");
        // The script path comes after the interpreter options, and the script's own arguments
        // follow it.
        psi.ArgumentList.Add(scriptPath);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // HOME points at the Support folder while USERPROFILE stays the real profile folder.
        psi.Environment["HOME"] = Paths.Support;
        psi.Environment["USERPROFILE"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        psi.Environment["DISCO_PREP_ENGINE"] = "onnx";
        psi.Environment["DISCO_PREP_BEAT_UNITS"] = "cpu";
        string scriptName = Path.GetFileName(scriptPath);
        // The card check itself runs without the card settings.
        if (scriptName != "gpu_check.py") GraphicsCard.ApplyTo(psi, scriptName == "separate.py");
        // Model hubs stay offline and untracked; bytecode writing is also disabled through the
        // environment.
        psi.Environment["HF_HUB_OFFLINE"] = "1";
        psi.Environment["HF_HUB_DISABLE_TELEMETRY"] = "1";
        psi.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        return psi;
    }

    // Shared liveness clock for the watched workers: no output for the silent limit
    // means the worker is killed as stuck.
    void NoteWorkerOutput() => Interlocked.Exchange(ref _workerLastOutput, Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency);

    /// <summary>
    /// Describes card use for the log: " [CPU only]" when forced to the CPU, " [graphics card for
    /// X]" when card models are listed, " [CPU]" otherwise.
    /// </summary>
    static string CardText(ProcessStartInfo psi) =>
        psi.Environment.TryGetValue("DISCO_PREP_ONNX_CPU", out string forced) && forced == "1" ? " [CPU only]"
        : psi.Environment.TryGetValue("DISCO_PREP_GPU_MODELS", out string models) && !string.IsNullOrEmpty(models) ? " [graphics card for " + models + "]"
        : " [CPU]";

    static string SizeText(string path)
    {
        // Size in MB with one decimal: 5,242,880 bytes gives "5.0 MB"; an unreadable file gives
        // "size unknown".
        try { return $"{new FileInfo(path).Length / 1_048_576.0:0.0} MB"; }
        catch { return "size unknown"; }
    }

    Process StartWorkerProcess(ProcessStartInfo psi, out StringBuilder stderrSb, ProcessPriorityClass priority = ProcessPriorityClass.BelowNormal, string watch = null)
    {
        var sb = new StringBuilder();
        stderrSb = sb;
        var p = new Process { StartInfo = psi };
        // The stuck flag and the silence clock are reset before the start, so a new worker begins
        // with the full limit.
        _workerStuck = false;
        NoteWorkerOutput();
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            // Lines starting with "[stems]" on stderr also count as signs of life.
            if (e.Data.StartsWith("[stems]", StringComparison.Ordinal)) NoteWorkerOutput();
            // Keeps only the last 4000 characters: at 4100 the first 100 are dropped.
            lock (sb) { sb.AppendLine(e.Data); if (sb.Length > 4000) sb.Remove(0, sb.Length - 4000); }
        };
        // If the start throws, _process is left unchanged.
        p.Start();
        lock (_procLock)
        {
            _process = p;
            // Any background job forces Idle priority here, whatever priority was passed.
            SetWorkerPriority(p, _backgroundJob ? ProcessPriorityClass.Idle : priority);
        }
        // Stderr is read asynchronously, so it can't fill up while stdout is being read.
        p.BeginErrorReadLine();
        // Only callers that pass a phase name get a watchdog.
        if (watch is string phase)
        {
            System.Threading.Timer watchdog = null;
            // First tick after 5 s, then every 5 s when the limit is under 120 s, otherwise every
            // 15 s.
            watchdog = new System.Threading.Timer(_ =>
            {
                try
                {
                    // A worker that already exited stops its own watchdog.
                    if (p.HasExited) { watchdog?.Dispose(); return; }
                    long silentMs = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency - Interlocked.Read(ref _workerLastOutput);
                    // With the default 900 s limit, a worker silent for 901 s is killed; at 899 s
                    // it is left alone.
                    if (silentMs < WorkerSilentLimit.TotalMilliseconds) return;
                    watchdog?.Dispose();
                    // Flagged before the kill, so the job thread sees it as soon as output ends.
                    _workerStuck = true;
                    AppLog.Write($"{phase}: no progress for {silentMs / 1000} seconds; stopping the stuck audio engine");
                    // The whole process tree is killed, child processes included.
                    p.Kill(entireProcessTree: true);
                }
                catch { }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(WorkerSilentLimit.TotalSeconds < 120 ? 5 : 15));
            // Exited is raised only with EnableRaisingEvents set; it disposes the watchdog when
            // the worker ends.
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => watchdog?.Dispose();
        }
        return p;
    }

    // Changing a worker's priority class is best effort.
    static void SetWorkerPriority(Process process, ProcessPriorityClass priority)
    {
        // An exited process throws InvalidOperationException, and a refused change throws
        // Win32Exception; both are ignored.
        try { process.PriorityClass = priority; }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    // Clear only the worker this job started, so a newer job's process is left alone.
    void ClearActiveProcess(Process expected = null)
    {
        // Passing null clears whatever is recorded, which the catch blocks use.
        lock (_procLock) { if (expected == null || ReferenceEquals(_process, expected)) _process = null; }
    }

    void KillActiveProcess()
    {
        Process process;
        // The process is read under the lock but killed outside it.
        lock (_procLock) process = _process;
        if (process == null) return;
        // Kills the whole tree; a process that exits during the call is ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
    }

    static void TryDeleteDir(string path)
    {
        // A missing folder is fine, and delete failures are ignored.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }

    static List<string> ReadStringArray(JsonNode node) =>
        node is JsonArray arr ? arr.Select(x => x?.GetValue<string>() ?? "").Where(x => !string.IsNullOrEmpty(x)).ToList() : new List<string>();

    static List<double> ReadDoubleArray(JsonNode node) =>
        node is JsonArray arr ? arr.Select(x => ReadDouble(x) ?? 0.0).ToList() : new List<double>();

    static List<int> ReadIntArray(JsonNode node) =>
        node is JsonArray arr ? arr.Select(x => ReadInt(x) ?? 0).ToList() : new List<int>();

    /// <summary>
    /// Marks the close as allowed, releases the audio output and closes on the UI thread.
    /// </summary>
    void QuitNow() => RunOnUi(() => { _allowClose = true; _appOutput.Dispose(); Close(); });

    async void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // The second Close, made after shutdown finishes, passes straight through.
        if (_allowClose) return;
        // Close requests during shutdown are refused while the work below runs.
        if (_quitPending) { e.Cancel = true; return; }
        // A confirmation is needed only for a foreground job or an open export; background jobs
        // are stopped without asking.
        if ((_busyNative && !_backgroundJob) || _exportStream != null)
        {
            if (MessageBox.Show("Stop the current operation and quit?", "Sleeve Disco Prep", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { e.Cancel = true; return; }
        }
        // The close is cancelled while saves finish; the running job, its worker and any export
        // are stopped first.
        e.Cancel = true; _quitPending = true; _cancelled = true; KillActiveProcess(); AbortExport();
        try { _audioWatcher?.Dispose(); _audioWatcher = null; } catch { }
        _appOutput.Dispose();
        try
        {
            Task saveTask;
            // The chain is read under the lock, then awaited so queued saves finish.
            lock (_saveLock) saveTask = _saveChain;
            await saveTask;
            // The page supplies its quit state only if it defines prepareQuitState; otherwise the
            // result is an empty string.
            string quitJson = await EvalAsync("typeof prepareQuitState==='function'?JSON.stringify(prepareQuitState()):''");
            // An empty or null answer means there is nothing to save.
            if (!string.IsNullOrEmpty(quitJson) && quitJson != "\"\"" && quitJson != "null")
            {
                string quitPayload = JsonSerializer.Deserialize<string>(quitJson) ?? quitJson;
                // Only a state with a disco field is saved; any error in this step is swallowed,
                // and the window still closes.
                if (JsonNode.Parse(quitPayload) is JsonObject quitState && quitState["disco"] != null)
                    _lib.PersistSession(quitState, true);
            }
        }
        catch { }
        // This second Close passes the _allowClose check at the top.
        _allowClose = true;
        Close();
    }
}
