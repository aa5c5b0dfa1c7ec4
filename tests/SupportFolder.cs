[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SleeveDiscoPrep.Tests;

/// <summary>Gives each test a support folder of its own, as MainForm's QA runs get one through DISCO_PREP_SUPPORT.</summary>
public abstract class SupportFolder : IDisposable
{
    protected readonly string Support = Path.Combine(Path.GetTempPath(), "disco-prep-tests", Guid.NewGuid().ToString("N"));

    protected SupportFolder()
    {
        Environment.SetEnvironmentVariable("DISCO_PREP_SUPPORT", Support);
        Paths.IsTestRun = true;
    }

    protected static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();

    /// <summary>A library WAV (any bytes will do for the library's rules), last written that many minutes ago.</summary>
    protected static string Audio(string id, int bytes = 1000, int ageMinutes = 120)
    {
        var path = Path.Combine(Paths.Library, id + ".wav");
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-ageMinutes));
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DISCO_PREP_SUPPORT", null);
        try { Directory.Delete(Support, true); } catch { }
    }
}
