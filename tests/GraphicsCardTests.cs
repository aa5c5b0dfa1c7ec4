/*
 * Tests GraphicsCard's saved verdict on which models may use the card. The static constructor
 * points Mono's registry at a per-process temp folder and writes one adapter there, so Fingerprint
 * gives "Test Graphics (driver 1.0)". Check builds a fake check launcher that writes a JSON result
 * with the given allowed list and returns a /bin/cp command copying it to args[1]. _checks counts
 * how many checks were launched. Verdict calls Recheck and then reads the result through Allowed
 * with a 60_000 wait.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SleeveDiscoPrep.Tests;

public class GraphicsCardTests : SupportFolder
{
    /// <summary>
    /// This adapter key supplies the DriverDesc and DriverVersion values that make up the
    /// fingerprint "Test Graphics (driver 1.0)".
    /// </summary>
    private const string Adapter = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";

    /// <summary>Mono keeps its machine registry where MONO_REGISTRY_PATH says: one graphics card is put there
    /// before anything reads it, so the card has a fingerprint.</summary>
    static GraphicsCardTests()
    {
        // Adding the process id gives each test process its own fake registry folder.
        var registry = Path.Combine(Path.GetTempPath(), "disco-prep-tests", "registry-" + Process.GetCurrentProcess().Id);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        using var key = Registry.LocalMachine.CreateSubKey(Adapter);
        key.SetValue("DriverDesc", "Test Graphics");
        key.SetValue("DriverVersion", "1.0");
    }

    private int _checks;

    /// <summary>A check that finds these models allowed, counting its runs.</summary>
    private Func<string, string[], ProcessStartInfo> Check(params string[] allowed) => (script, args) =>
    {
        // Interlocked keeps the count correct even if the check is launched from another thread.
        Interlocked.Increment(ref _checks);
        Assert.EndsWith("gpu_check.py", script);
        var result = Path.Combine(Paths.Support, "check-result.json");
        File.WriteAllText(result, new JsonObject { ["allowed"] = new JsonArray(allowed.Select(a => (JsonNode?)a).ToArray()), ["summary"] = "test" }.ToJsonString());
        // The start info copies the prepared result to args[1]. The output file GraphicsCard reads
        // then holds exactly the list given to Check.
        return Helper("/bin/cp", $"\"{result}\" \"{args[1]}\"");
    };

    private static ProcessStartInfo Helper(string file, string arguments) =>
        new(file, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };

    private static string[] Verdict(Func<string, string[], ProcessStartInfo> check)
    {
        GraphicsCard.Recheck(check);
        return GraphicsCard.Allowed(60_000);
    }

    [Fact]
    public void TheVerdictIsSavedReusedForTheSameDriverAndAppliedToHelpers()
    {
        Assert.Equal("Test Graphics (driver 1.0)", GraphicsCard.Fingerprint());
        Assert.Equal(new[] { "htdemucs" }, Verdict(Check("htdemucs")));
        Assert.Equal("fast", GraphicsCard.Hardware());
        Assert.Equal("Test Graphics (driver 1.0)", JsonNode.Parse(File.ReadAllText(GraphicsCard.CheckFile))!["fingerprint"]!.GetValue<string>());

        // Check() would allow nothing, yet the result stays htdemucs and _checks stays 1. With the
        // fingerprint unchanged, the saved verdict is reused and no check is launched.
        Assert.Equal(new[] { "htdemucs" }, Verdict(Check()));
        Assert.Equal(1, _checks);
        var psi = new ProcessStartInfo("python");
        psi.Environment["DISCO_PREP_ONNX_CPU"] = "1";
        // With htdemucs allowed, ApplyTo sets the GPU model list and the restart flag, and it
        // removes the CPU flag set just before.
        GraphicsCard.ApplyTo(psi, false);
        Assert.Equal("htdemucs", psi.Environment["DISCO_PREP_GPU_MODELS"]);
        Assert.Equal("1", psi.Environment["DISCO_PREP_GPU_RESTART"]);
        Assert.False(psi.Environment.ContainsKey("DISCO_PREP_ONNX_CPU"));

        // Installing the best model calls for a new check, and then "fast" needs a best model on the card.
        Directory.CreateDirectory(Paths.BestModelFolder);
        File.WriteAllText(Path.Combine(Paths.BestModelFolder, "bs_roformer_3stem.onnx"), "");
        Assert.Equal(new[] { "htdemucs" }, Verdict(Check("htdemucs")));
        // _checks rising to 2 shows that the new model file alone caused a fresh check, with the
        // driver unchanged.
        Assert.Equal(2, _checks);
        Assert.Equal("slow", GraphicsCard.Hardware());
    }

    [Fact]
    public void TurningTheCardOffHoldsUntilTheDriverChanges()
    {
        Assert.Equal(new[] { "htdemucs" }, Verdict(Check("htdemucs")));
        GraphicsCard.TurnOff("broken results");
        // Allowed(0) reads without waiting. Once the card is turned off the list is empty, and
        // ApplyTo sets the CPU flag.
        Assert.Empty(GraphicsCard.Allowed(0));
        var psi = new ProcessStartInfo("python");
        GraphicsCard.ApplyTo(psi, false);
        Assert.Equal("1", psi.Environment["DISCO_PREP_ONNX_CPU"]);

        // With the same driver the card stays off, and no check is launched because _checks is
        // still 1.
        Assert.Empty(Verdict(Check("htdemucs")));
        Assert.Equal(1, _checks);
        Assert.Equal("slow", GraphicsCard.Hardware());

        // The off file now names a different fingerprint, so the driver looks changed. The check
        // then runs, htdemucs is allowed again and the off file is deleted.
        File.WriteAllText(Paths.GraphicsCardOffFile, "Turned off\r\nfingerprint: Old Graphics (driver 0.9)\r\n");
        Assert.Equal(new[] { "htdemucs" }, Verdict(Check("htdemucs")));
        Assert.False(File.Exists(Paths.GraphicsCardOffFile));
    }

    [Fact]
    public void AFailedCheckLeavesTheCpuAndSavesNoVerdict()
    {
        // A helper that exits with code 3 counts as a failed check: nothing is allowed and the
        // exit code is written to the log.
        Assert.Empty(Verdict((_, _) => Helper("/bin/sh", "-c \"exit 3\"")));
        Assert.Contains("the check stopped with an error (exit 3)", File.ReadAllText(AppLog.LogFile));
        Assert.Empty(Verdict(Check()));
        Assert.Equal("slow", GraphicsCard.Hardware());
    }
}
