using System.Text.Json.Nodes;

namespace SleeveDiscoPrep;

/// <summary>The export trial: a fixed number of exports, counted in a file in the support folder. Only the
/// upgrade link leads on.</summary>
internal static class TrialState
{
    public const int ExportLimit = 10;

    private static string TrialFile => Path.Combine(Paths.Support, "trial.json");

    private static JsonObject Read()
    {
        try
        {
            if (File.Exists(TrialFile) && JsonNode.Parse(File.ReadAllText(TrialFile)) is JsonObject o) return o;
        }
        catch { }
        return new JsonObject();
    }

    private static int Used(JsonObject o) => o["exports"]?.GetValue<int>() ?? 0;

    /// <summary>
    /// What the page shows.
    /// </summary>
    public static JsonObject ToJson()
    {
        var o = Read();
        int used = Used(o);
        return new JsonObject
        {
            ["exportsUsed"] = used,
            ["limit"] = ExportLimit,
            ["exportsLeft"] = Math.Max(0, ExportLimit - used),
            ["welcomeSeen"] = o["welcomeSeen"]?.GetValue<bool>() ?? false
        };
    }

    public static bool AllowsExport() => Used(Read()) < ExportLimit;

    public static void RecordExport(int count)
    {
        var o = Read();
        o["exports"] = Used(o) + count;
        Paths.AtomicWrite(TrialFile, o.ToJsonString());
    }

    public static void MarkWelcomeSeen()
    {
        var o = Read();
        o["welcomeSeen"] = true;
        Paths.AtomicWrite(TrialFile, o.ToJsonString());
    }
}
