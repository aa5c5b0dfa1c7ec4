using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SleeveDiscoPrep;

/// <summary>Whether the graphics card may be used: once per app version and driver, a helper (gpu_check.py)
/// finds out which models may run on the card, and the verdict is saved and applied to the helper processes.
/// A job that shows the card can't be trusted turns it off until the driver changes or the off-file is
/// deleted.</summary>
internal static class GraphicsCard
{
    public const int CheckVersion = 1;
    public const int BadResultsExit = 86;
    /// <summary>
    /// 4 minutes.
    /// </summary>
    private const int CheckTimeoutMs = 240_000;
    private const int HeavyJobWaitMs = 90_000; // wait this long for a check that's still running before a real job

    private static readonly object Gate = new();
    /// <summary>
    /// Null means no check has started; Start and Recheck only set it under Gate.
    /// </summary>
    private static Task? _check;
    /// <summary>
    /// Empty means the CPU until a check has finished.
    /// </summary>
    private static string[] _allowed = Array.Empty<string>();
    private static string? _fingerprint;

    public static string CheckFile => Path.Combine(Paths.Support, "graphics-card-check.json");

    /// <summary>Set by test runs (empty counts as unset): the saved verdict is then ignored and every job waits
    /// for a check that's still running.</summary>
    private static string? TestMode
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("DISCO_PREP_GPU_CHECK_TEST");
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>Windows' own description of the installed chips, so a driver upgrade triggers a re-check.
    /// Best-effort: no registry access, no fingerprint, and the check still runs (just not remembered).</summary>
    public static string Fingerprint()
    {
        // Cached for the life of the process, so a driver change is only seen after a restart.
        if (_fingerprint != null) return _fingerprint;
        var found = new List<string>();
        try
        {
            using var displayAdapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var name in displayAdapters?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                if (name.Length != 4 || !name.All(char.IsDigit)) continue; // numbered adapter subkeys only; the rest are config
                try
                {
                    using var adapter = displayAdapters!.OpenSubKey(name);
                    var desc = adapter?.GetValue("DriverDesc")?.ToString() ?? "";
                    var ver = adapter?.GetValue("DriverVersion")?.ToString() ?? "";
                    if (desc.Length > 0) found.Add($"{desc} (driver {ver})");
                }
                catch { }
            }
        }
        catch { }
        // Sorting and removing duplicates gives the same string for the same hardware, whatever
        // order the registry lists it in.
        found.Sort(StringComparer.Ordinal);
        return _fingerprint = string.Join("; ", found.Distinct());
    }

    /// The installed best model's file (3- or 6-stem), null when there is none.
    private static string? BestModelFile() =>
        new[] { 3, 6 }
            .Select(n => Path.Combine(Paths.BestModelFolder, $"bs_roformer_{n}stem.onnx"))
            .FirstOrDefault(File.Exists);

    /// Kick the check off (no-op after the first time).
    public static void Start(Func<string, string[], ProcessStartInfo> makeStartInfo)
    {
        lock (Gate)
        {
            // Only the first call starts a check.
            if (_check != null) return;
            _check = Task.Run(() => Run(makeStartInfo));
        }
    }

    /// Redo the check in the background (the Settings button): jobs keep the old verdict until it finishes.
    public static void Recheck(Func<string, string[], ProcessStartInfo> makeStartInfo)
    {
        lock (Gate)
        {
            var prev = _check;
            // A recheck queues behind a running check instead of running alongside it, and _check
            // always points at the newest, so waiters wait for the latest verdict.
            _check = prev == null || prev.IsCompleted
                ? Task.Run(() => Run(makeStartInfo))
                : prev.ContinueWith(_ => Run(makeStartInfo), TaskScheduler.Default);
        }
    }

    /// Runs `then` once the check has finished, or right away when no check was started.
    public static void WhenChecked(Action then)
    {
        Task? t;
        lock (Gate) { t = _check; }
        if (t == null)
        {
            then();
            return;
        }
        // `then` runs on a pool thread, not the UI thread, and any exception it throws is
        // swallowed.
        t.ContinueWith(_ => { try { then(); } catch { } }, TaskScheduler.Default);
    }

    /// What this PC's verdict is, for the download area ("checking" while the first check still runs):
    ///   "fast"     - it will use the model marked for graphics cards
    ///   "slow"     - the verdict is no, or there's no graphics-card model here: the other models, on the CPU
    ///   "checking" - the check hasn't finished yet
    /// The file names never reach the page (they're not friendly reading).
    public static string Hardware()
    {
        Task? t;
        lock (Gate) { t = _check; }
        if (t is { IsCompleted: false }) return "checking";
        var allowed = Allowed(0);
        // With the best model installed, "fast" needs some bs_roformer entry; without it, it needs
        // htdemucs.
        var isFast = BestModelFile() != null
            ? allowed.Any(a => a.StartsWith("bs_roformer", StringComparison.Ordinal))
            : allowed.Contains("htdemucs");
        return isFast ? "fast" : "slow";
    }

    /// <summary>The models this PC's graphics card may run (possibly none), waiting up to waitMs for a check that
    /// isn't finished yet.</summary>
    public static string[] Allowed(int waitMs)
    {
        Task? t;
        lock (Gate) { t = _check; }
        if (t != null && !t.IsCompleted && waitMs > 0)
        {
            try { t.Wait(waitMs); } catch { } // AggregateException — the verdict in _allowed is what counts
        }
        // The off-file overrides any verdict, even one that allowed models.
        if (File.Exists(Paths.GraphicsCardOffFile)) return Array.Empty<string>();
        // While a check is still running this returns empty, so the job uses the CPU.
        lock (Gate) { return t != null && t.IsCompleted ? _allowed : Array.Empty<string>(); }
    }

    /// <summary>Point helper environment at today's verdict: nothing on the list → CPU onnxruntime (explicit, so
    /// a graphics card left over from an earlier test doesn't kick in); otherwise the list and "come back after a
    /// card failure". Only heavy jobs (and test runs) wait for a check that's still running.</summary>
    public static void ApplyTo(ProcessStartInfo psi, bool heavyJob)
    {
        // Light jobs never wait; during a check they run on the CPU.
        var allowed = Allowed(heavyJob || TestMode != null ? HeavyJobWaitMs : 0);
        // Old values are removed first so an inherited environment can't leak a stale list.
        psi.Environment.Remove("DISCO_PREP_GPU_MODELS");
        psi.Environment.Remove("DISCO_PREP_GPU_RESTART");
        if (allowed.Length == 0)
            psi.Environment["DISCO_PREP_ONNX_CPU"] = "1";
        else
        {
            psi.Environment.Remove("DISCO_PREP_ONNX_CPU");
            psi.Environment["DISCO_PREP_GPU_MODELS"] = string.Join(",", allowed);
            psi.Environment["DISCO_PREP_GPU_RESTART"] = "1";
        }
    }

    /// <summary>The job showed the card can't be trusted: nothing uses it again until the driver changes or the
    /// off-file is deleted.</summary>
    public static void TurnOff(string why)
    {
        // The in-memory list is cleared at once; the file carries the decision across restarts. If
        // the write fails, the card is off only for this session.
        lock (Gate) { _allowed = Array.Empty<string>(); }
        try
        {
            File.WriteAllText(Paths.GraphicsCardOffFile,
                $"Turned off {DateTime.Now:yyyy-MM-dd HH:mm}: {why}. Delete this file to try the graphics card again.\r\n" +
                $"fingerprint: {Fingerprint()}\r\n");
        }
        catch { }
    }

    /// The driver line the off-file was written with (the "fingerprint: " line), "" when none.
    private static string OffFileFingerprint()
    {
        try
        {
            foreach (var line in File.ReadAllLines(Paths.GraphicsCardOffFile))
                if (line.StartsWith("fingerprint: ", StringComparison.Ordinal))
                    return line["fingerprint: ".Length..].Trim();
        }
        catch { }
        return "";
    }

    private static void Run(Func<string, string[], ProcessStartInfo> makeStartInfo)
    {
        try
        {
            var fingerprint = Fingerprint();
            var appVersion = Application.ProductVersion;
            var best = BestModelFile();
            AppLog.Write("Graphics card: " + (fingerprint.Length > 0 ? fingerprint : "not found in the registry"));
            // The off-file is only lifted when both fingerprints are known and differ; an unknown
            // fingerprint on either side keeps the card off.
            if (File.Exists(Paths.GraphicsCardOffFile))
            {
                var filePrint = OffFileFingerprint();
                // The driver has changed since the card was turned off: give it another check.
                if (fingerprint.Length > 0 && filePrint.Length > 0 && filePrint != fingerprint)
                {
                    AppLog.Write("Graphics card: the driver has changed since the card was turned off; checking it again");
                    try { File.Delete(Paths.GraphicsCardOffFile); } catch { }
                }
                else
                {
                    AppLog.Write("Graphics card: kept off (graphics-card-off.txt); using the CPU");
                    return;
                }
            }

            // Test runs skip the saved verdict and always run the check.
            var cached = TestMode == null ? ReadCached(fingerprint, appVersion, best != null) : null;
            if (cached.HasValue)
            {
                lock (Gate) { _allowed = cached.Value.allowed; }
                AppLog.Write("Graphics card check (saved): " + cached.Value.summary + " -> " + Verdict(cached.Value.allowed));
                return;
            }

            var (newAllowed, summary, details, log) = RunCheck(makeStartInfo, best); // throws when the result file can't be read
            // The verdict takes effect before it is saved, so a failed save still leaves it in
            // force for this session.
            lock (Gate) { _allowed = newAllowed; }

            var record = new JsonObject
            {
                ["checkVersion"] = CheckVersion,
                ["appVersion"] = appVersion,
                ["fingerprint"] = fingerprint,
                ["bestModel"] = best != null,
                ["checkedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["allowed"] = new JsonArray(newAllowed.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
                ["summary"] = summary,
                ["details"] = details
            };
            // An atomic write means a crash can't leave a half-written verdict for ReadCached.
            Paths.AtomicWrite(CheckFile, record.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            AppLog.Write("Graphics card check: " + summary + " -> " + Verdict(newAllowed) +
                         (string.IsNullOrWhiteSpace(log) ? "" : "\r\n  " + log.Trim().Replace("\n", "\n  ")));
        }
        catch (Exception ex)
        {
            AppLog.Write("Graphics card check could not run (" + ex.Message + "); using the CPU");
        }
    }

    /// The verdict as written to the log.
    private static string Verdict(string[] allowed) =>
        allowed.Length == 0 ? "using the CPU" : "using the graphics card for " + string.Join(", ", allowed);

    /// The saved verdict, when it's still about THIS app version, THIS driver and whether the best model is
    /// installed (that can change between runs); null means re-check.
    private static (string[] allowed, string summary)? ReadCached(string fingerprint, string appVersion, bool bestModel)
    {
        try
        {
            // Without a fingerprint, a saved verdict is never reused.
            if (fingerprint.Length == 0 || !File.Exists(CheckFile)) return null;
            if (JsonNode.Parse(File.ReadAllText(CheckFile)) is not JsonObject o) return null;
            // Any difference forces a re-check; installing or removing the best model is enough.
            if ((int?)o["checkVersion"] != CheckVersion || (string?)o["appVersion"] != appVersion ||
                (string?)o["fingerprint"] != fingerprint || o["bestModel"]?.GetValue<bool>() != bestModel)
                return null;
            // Null and empty entries are dropped.
            var allowed = (o["allowed"] as JsonArray)?.Select(a => a?.GetValue<string>() ?? "").Where(a => a.Length > 0).ToArray() ?? Array.Empty<string>();
            return (allowed, o["summary"]?.GetValue<string>() ?? "");
        }
        catch { return null; }
    }

    /// <summary>Runs the helper with a 4 minute deadline. A timeout or a failed run comes back as an empty list
    /// with the reason; a missing or empty result throws.</summary>
    private static (string[] allowed, string summary, JsonNode? details, string stderr) RunCheck(
        Func<string, string[], ProcessStartInfo> makeStartInfo, string? best)
    {
        var pending = Path.Combine(Paths.Support, "graphics-card-check.pending.json"); // a partial run never overwrites the saved verdict
        // A stale pending file is removed so an old result can't be read as this run's.
        try { File.Delete(pending); } catch { }
        var args = new List<string> { "--out", pending };
        if (best != null) { args.Add("--best-dir"); args.Add(Path.GetDirectoryName(best)!); }
        var psi = makeStartInfo(Path.Combine(Paths.ResourcesDir, "gpu_check.py"), args.ToArray());
        // The check itself runs with none of the GPU restrictions a job would inherit.
        psi.Environment.Remove("DISCO_PREP_ONNX_CPU"); psi.Environment.Remove("DISCO_PREP_GPU_MODELS"); psi.Environment.Remove("DISCO_PREP_GPU_RESTART");
        var stderr = new StringBuilder();
        using var p = new Process { StartInfo = psi };
        // Stderr is capped at about 6000 characters; the lock is there because this handler runs
        // on a reader thread.
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) { if (stderr.Length < 6000) stderr.AppendLine(e.Data); } };
        // Stdout is drained so the helper can't block on a full pipe.
        p.OutputDataReceived += (_, _) => { };
        p.Start();
        // Below-normal priority keeps the app responsive; this fails harmlessly if the process has
        // already exited.
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        p.BeginErrorReadLine(); p.BeginOutputReadLine();
        if (!p.WaitForExit(CheckTimeoutMs))
        {
            // Kills the whole process tree, not just the helper.
            try { p.Kill(true); } catch { }
            lock (stderr) return (Array.Empty<string>(), "the check took too long (the graphics card may have stopped responding)", null, stderr.ToString());
        }
        p.WaitForExit(); // flush the async output/error readers
        string s;
        lock (stderr) { s = stderr.ToString(); }
        if (p.ExitCode != 0)
        {
            // Exit codes that AppLog.Crashed recognises are reported as a card crash, in hex.
            var why = AppLog.Crashed(p.ExitCode) ? $"the graphics card crashed during the check (code 0x{(uint)p.ExitCode:X8})" : $"the check stopped with an error (exit {p.ExitCode})";
            return (Array.Empty<string>(), why, null, s);
        }
        // A missing or unreadable result throws; Run logs it and saves no verdict.
        if (JsonNode.Parse(File.ReadAllText(pending)) is not JsonObject o) throw new InvalidOperationException("empty check result");
        try { File.Delete(pending); } catch { }
        var allowed = (o["allowed"] as JsonArray)?.Select(a => a?.GetValue<string>() ?? "").Where(a => a.Length > 0).ToArray() ?? Array.Empty<string>();
        return (allowed, o["summary"]?.GetValue<string>() ?? "", o.DeepClone(), s);
    }
}
