/*
 * Start builds a setsid command that runs xvfb-run and mono on the built exe with each word
 * quoted, puts stubs first on PATH, adds any extra variables and drains both output streams. End
 * signals the whole process group and then waits up to 10 seconds. RunToEnd waits the given
 * minutes for the program to exit by itself and calls End whether the wait passes or fails. Passed
 * asserts that a report section's passed flag is true. Each test runs one QA mode and checks its
 * report and the files it leaves.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SleeveDiscoPrep.Tests;

/// <summary>MainForm's QA runs: the built program started as the README's start command does (under Xvfb, with
/// stubs/ on PATH), each with a support folder of its own; the tests read what MainForm writes.</summary>
public class QaRunTests : SupportFolder
{
    /// <summary>
    /// TrimEnd drops the trailing slash, so GetDirectoryName below returns the parent folder and
    /// not the same path.
    /// </summary>
    private static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    /// <summary>
    /// Goes four levels up from the test output folder; for repo/tests/bin/Debug/X this gives repo.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(TestDir, "..", "..", "..", ".."));
    /// <summary>
    /// Takes the test build's configuration folder name, such as Debug, giving
    /// src/bin/Debug/net48/SleeveDiscoPrep.exe.
    /// </summary>
    private static readonly string Exe = Path.Combine(Root, "src", "bin", Path.GetFileName(Path.GetDirectoryName(TestDir)!), "net48", "SleeveDiscoPrep.exe");

    /// <summary>
    /// Creates the reports folder on each access, so callers can write into it at once.
    /// </summary>
    private string Reports => Directory.CreateDirectory(Path.Combine(Support, "reports")).FullName;

    private Process Start(Dictionary<string, string>? environment, params string[] args)
    {
        // -a makes xvfb-run pick a free display number, so several runs at the same time don't
        // collide.
        var words = new[] { "xvfb-run", "-a", "-s", "-screen 0 1600x1000x24", "mono", Exe }.Concat(args);
        // setsid gives the run a process group of its own, so ending it ends Xvfb and Chromium too.
        var psi = new ProcessStartInfo("setsid", string.Join(" ", words.Select(w => "\"" + w + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // With stubs first on PATH, its commands are found before any system command of the same
        // name.
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        foreach (var kv in environment ?? new()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var run = Process.Start(psi)!;
        // The empty handlers, together with BeginOutputReadLine and BeginErrorReadLine, keep both
        // redirected pipes drained so the program never blocks on a full pipe.
        run.OutputDataReceived += (_, _) => { };
        run.ErrorDataReceived += (_, _) => { };
        run.BeginOutputReadLine();
        run.BeginErrorReadLine();
        return run;
    }

    private static void End(Process run)
    {
        // A negative id makes kill signal the whole process group set up by setsid. Errors are
        // ignored so End still waits on the run.
        try { Process.Start("kill", $"-TERM -- -{run.Id}")!.WaitForExit(); } catch { }
        run.WaitForExit(10_000);
    }

    private void RunToEnd(int minutes, Dictionary<string, string>? environment, params string[] args)
    {
        var run = Start(environment, args);
        // The wait is in milliseconds: 5 minutes becomes 300_000.
        try { Assert.True(run.WaitForExit(minutes * 60_000), "the program did not end"); }
        finally { End(run); }
    }

    private static JsonNode Passed(string report, string section)
    {
        var json = JsonNode.Parse(File.ReadAllText(report))!;
        // The whole report is the failure message, so a failing step is visible in the test
        // output.
        Assert.True(json[section]?["passed"]?.GetValue<bool>() == true, json.ToJsonString());
        return json[section]!;
    }

    [Fact]
    public void SmokeRunPassesWithAGeneratedFixture()
    {
        var report = Path.Combine(Reports, "smoke.json");
        using var models = ServeZeros(out var url);
        // The model source points at the local server, so the run's fifth step must see that file
        // refused as not the official model.
        RunToEnd(5, new() { ["DISCO_PREP_MODEL_SOURCE"] = url + "model.zip" },
            "--smoke-test", report, "--fixture", ClickTrack(Path.Combine(Support, "fixture.wav"), 3));

        var result = Passed(report, "result");
        Assert.Equal(5, result["steps"]!.AsArray().Count);
        Assert.Contains("match the official model", result["steps"]![4]!["saw"]!.GetValue<string>());
        Assert.True(File.Exists(Path.Combine(Reports, "export-smoke.wav")));
        // A smoke run must leave the Library empty.
        Assert.Empty(Directory.GetFiles(Paths.Library));
    }

    [Fact]
    public void DiscoRunAnalysesWarpsSplitsEditsAndExports()
    {
        var report = Path.Combine(Reports, "disco.json");
        RunToEnd(10, null, "--disco-test", ClickTrack(Path.Combine(Support, "track.wav"), 20), report);
        var result = Passed(report, "result");
        Assert.Equal(8, result["steps"]!.AsArray().Count);
        Assert.True(File.Exists(Path.Combine(Reports, "export-smoke.wav")));
    }

    [Fact]
    public void ReportedRunSeesEachRefusalThroughTheBridge()
    {
        var report = Path.Combine(Reports, "reported.json");
        RunToEnd(5, null, "--disco-test", ClickTrack(Path.Combine(Support, "track.wav"), 8), report, "--reported-test");
        Assert.Equal(7, Passed(report, "result")["steps"]!.AsArray().Count);
    }

    [Fact]
    public void AfterACrashTheMixIsOfferedBackAndRestored()
    {
        // With --qa-crash-after-report the first run still writes a passing report but leaves
        // cleanExit false. The second run, without that flag, must restore the mix in three steps.
        RunToEnd(3, null, "--recovery-test", Path.Combine(Reports, "before.json"), "--qa-crash-after-report");
        Passed(Path.Combine(Reports, "before.json"), "result");
        Assert.False(JsonNode.Parse(File.ReadAllText(Paths.RecoveryFile))!["cleanExit"]!.GetValue<bool>());

        RunToEnd(3, null, "--recovery-test", Path.Combine(Reports, "after.json"));
        Assert.Equal(3, Passed(Path.Combine(Reports, "after.json"), "result")["steps"]!.AsArray().Count);
    }

    [Fact]
    public void PipelineRunSplitsTheTrackIntoFourLibraryStems()
    {
        var log = Path.Combine(Reports, "win-native.log");
        JsonObject Registry() => File.Exists(Paths.RegistryFile) ? JsonNode.Parse(File.ReadAllText(Paths.RegistryFile))!.AsObject() : new();
        // This run is not waited on to exit. The registry reaching four entries is the signal to
        // end it.
        var run = Start(null, "--pipeline-test", ClickTrack(Path.Combine(Support, "track.wav"), 6), Path.Combine(Reports, "pipeline.json"),
            "--ui-report", Path.Combine(Reports, "ui.json"));
        try
        {
            // MainForm logs SEP_DONE before its UI thread moves the stems into the Library: wait for the registry.
            for (int i = 0; i < 900 && Registry().Count < 4; i++) Thread.Sleep(200);
        }
        finally { End(run); }

        Assert.Contains("SEP_DONE exit=0 stems=4 cancelled=False", File.ReadAllText(log));
        var registry = Registry();
        // Roles are sorted, so the order of registry entries doesn't matter.
        Assert.Equal(new[] { "Bass", "Drums", "Other", "Vocals" }, registry.Select(kv => kv.Value!["role"]!.GetValue<string>()).OrderBy(r => r));
        Assert.All(registry, kv => Assert.True(File.Exists(Path.Combine(Paths.Library, kv.Key + ".wav"))));
    }

    [Fact]
    public void ScreenshotRunWritesFourPictures()
    {
        var folder = Path.Combine(Support, "shots");
        RunToEnd(3, null, "--screenshot", folder);
        var pictures = Directory.GetFiles(folder, "*.png").Select(Path.GetFileName).OrderBy(n => n);
        Assert.Equal(new[] { "01-welcome-dark.png", "02-welcome-light.png", "03-mixer-demo-dark.png", "04-mixer-demo-light.png" }, pictures);
        // 0x89 is the first byte of the PNG signature, so each file at least starts like a PNG.
        Assert.All(Directory.GetFiles(folder, "*.png"), p => Assert.Equal(0x89, File.ReadAllBytes(p)[0]));
    }
}
