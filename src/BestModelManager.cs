/*
 * Fetches an optional model archive, checks it against a fixed length and SHA-256 digest, and
 * installs the one model file plus any notice files into the model folder. StartDownload returns
 * at once and does the work on the thread pool, so the caller's progress and finish callbacks run
 * on that thread. A non-null _cts marks a download in progress. Cancel and Remove clear it at
 * once, while each new download first awaits the previous task so two runs never share the staging
 * folder. State takes a snapshot of these fields for display.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace SleeveDiscoPrep;

/// <summary>The optional best model (BS-Roformer SW 3-stem, ONNX): a zip of about 189 MB, downloaded over HTTPS
/// with progress reports, checked (size, SHA-256 and the right file inside) and unpacked into the best model's
/// folder.</summary>
internal sealed class BestModelManager
{
    public const string BestModelUrl =
        "https://models.example/releases/bs-roformer-sw-3stem-onnx-1/BS-ROFO-SW-3stem-ONNX.zip";
    /// <summary>
    /// Exact byte length of the archive: it scales the progress fraction and must equal the
    /// downloaded file's length.
    /// </summary>
    public const long BestModelSize = 189_211_451;
    /// <summary>
    /// Hex digest the downloaded archive must match; the comparison ignores case.
    /// </summary>
    public const string BestModelSha = "6b2b10466a7682960ef51e404b590118182eaaf53f4d19aac96fab69db28c78d";
    public const string BestModelFile = "bs_roformer_3stem.onnx";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private CancellationTokenSource? _cts;
    private Task _download = Task.CompletedTask;
    /// <summary>
    /// Last progress fraction reported, 0 when idle; State exposes it so a newly opened view can
    /// show how far a running download is.
    /// </summary>
    private double _fraction;

    public bool IsDownloading => _cts != null;

    public bool IsInstalled() => File.Exists(Path.Combine(Paths.BestModelFolder, BestModelFile));

    public Dictionary<string, object?> State(string? error = null)
    {
        var dict = new Dictionary<string, object?>
        {
            ["installed"] = IsInstalled(),
            ["downloading"] = IsDownloading,
            ["fraction"] = _fraction,
            ["bytes"] = BestModelSize,
            ["hardware"] = GraphicsCard.Hardware()
        };
        if (!string.IsNullOrEmpty(error)) dict["error"] = error;
        return dict;
    }

    public void Cancel()
    {
        // Clearing _cts first makes IsDownloading false and lets StartDownload begin a new run at
        // once; the old task sees its cancelled token and ends without calling onFinish.
        var c = _cts;
        _cts = null;
        _fraction = 0;
        try { c?.Cancel(); } catch { }
        try { c?.Dispose(); } catch { }
        // Same staging path StartDownload uses; failures are ignored because the cancelled task
        // also deletes this folder as it unwinds.
        var staging = Path.Combine(Path.GetDirectoryName(Paths.BestModelFolder)!, ".bs-roformer-download");
        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
    }

    public void Remove()
    {
        Cancel();
        try { if (Directory.Exists(Paths.BestModelFolder)) Directory.Delete(Paths.BestModelFolder, true); } catch { }
    }

    /// <summary>Downloads the zip to a staging folder, checks size + SHA-256, extracts the .onnx (and the notice
    /// files) into the model folder, and reports the outcome through onFinish with an error or null (nothing
    /// when cancelled).</summary>
    public void StartDownload(string sourceUrl, Action<double> onProgress, Action<string?> onFinish)
    {
        // A second call while a download runs is ignored, and that call's callbacks never fire.
        if (_cts != null) return;
        var cts = _cts = new CancellationTokenSource();
        var token = cts.Token;
        _fraction = 0;
        var parent = Path.GetDirectoryName(Paths.BestModelFolder)!;
        Directory.CreateDirectory(parent);
        var staging = Path.Combine(parent, ".bs-roformer-download");

        var previous = _download;
        _download = Task.Run(async () =>
        {
            try
            {
                // A cancelled download may still be unwinding in the same staging folder; it ends first.
                await previous;
                // Starts from an empty staging folder so leftovers of an earlier run can't mix
                // with this archive.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                var zipPath = Path.Combine(staging, "model.zip");
                using (var resp = await Http.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException($"The download site answered {(int)resp.StatusCode}.");
                    using var stream = await resp.Content.ReadAsStreamAsync(token);
                    using var fs = File.Create(zipPath);
                    var buf = new byte[128 * 1024];
                    long total = 0;
                    double lastReport = 0;
                    int n;
                    while ((n = await stream.ReadAsync(buf, token)) > 0)
                    {
                        await fs.WriteAsync(buf.AsMemory(0, n), token);
                        total += n;
                        // Downloading fills 0 to 0.97 of the bar, and checking and unpacking take
                        // the rest. Half the archive, 94,605,725 bytes, gives 0.97 × 0.5 = 0.485.
                        // The cap keeps a body longer than expected from going past 0.97.
                        var p = Math.Min(0.97, 0.97 * total / BestModelSize);
                        // Reports only after a step of at least 0.005, about 194 calls for the
                        // full archive, plus one on every read once the cap is reached.
                        if (p - lastReport >= 0.005 || p >= 0.97)
                        {
                            lastReport = p;
                            _fraction = p;
                            onProgress(p);
                        }
                    }
                }
                // The file stream is closed by now, so the hash below sees the whole file; a
                // cancel that came after the last read stops here.
                token.ThrowIfCancellationRequested();

                var fi = new FileInfo(zipPath);
                var got = ComputeSha256(zipPath);
                // Length is checked along with the hash so a truncated or padded body is rejected;
                // either mismatch lands in the general catch, and onFinish gets this message.
                if (fi.Length != BestModelSize || !string.Equals(got, BestModelSha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The download didn’t match the official model, so it wasn’t used.");

                _fraction = 0.98;
                onProgress(0.98);
                var unpacked = Path.Combine(staging, "unpacked");
                ZipFile.ExtractToDirectory(zipPath, unpacked);
                File.Delete(zipPath);

                // The model may sit in a subfolder of the archive; the first match at any depth is
                // taken, and its folder is where the notice files are looked for.
                var onnx = Directory.EnumerateFiles(unpacked, BestModelFile, SearchOption.AllDirectories).FirstOrDefault();
                if (onnx == null) throw new InvalidOperationException("The download didn’t contain the model.");
                var ready = Path.Combine(staging, "ready");
                Directory.CreateDirectory(ready);
                File.Move(onnx, Path.Combine(ready, BestModelFile));
                var dir = Path.GetDirectoryName(onnx)!;
                foreach (var notice in new[] { "LICENSE", "README.md" })
                {
                    var f = Path.Combine(dir, notice);
                    if (File.Exists(f)) File.Copy(f, Path.Combine(ready, notice), true);
                }

                // Last point where a cancel stops the install; after this line the installed
                // folder is replaced even if Cancel runs.
                token.ThrowIfCancellationRequested();
                if (Directory.Exists(Paths.BestModelFolder)) Directory.Delete(Paths.BestModelFolder, true);
                // ready sits in the same parent as the model folder, so the move stays on one
                // volume.
                Directory.Move(ready, Paths.BestModelFolder);
                try { Directory.Delete(staging, true); } catch { }
                // A newer download's _cts is left alone.
                Interlocked.CompareExchange(ref _cts, null, cts);
                _fraction = 0;
                onFinish(null);
            }
            catch (OperationCanceledException)
            {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
            catch (Exception ex)
            {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                // When the download was cancelled, any error is swallowed like a cancellation, so
                // onFinish is not called.
                if (!token.IsCancellationRequested)
                {
                    _cts = null;
                    _fraction = 0;
                    onFinish(ex.Message);
                }
            }
        });
    }

    private static string ComputeSha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // Lowercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }
}
