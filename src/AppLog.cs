namespace SleeveDiscoPrep;

/// <summary>The app's log in the support folder, and the plain words for a worker that failed.</summary>
internal static class AppLog
{
    private static readonly object Gate = new();

    public static string LogFile => Path.Combine(Paths.Support, "app.log");

    public static void Write(string text)
    {
        try
        {
            lock (Gate) File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// The NTSTATUS error codes Windows gives a crashed process (0xC…).
    /// </summary>
    public static bool Crashed(int exitCode) => ((uint)exitCode >> 28) == 0xC;

    /// <summary>A plain sentence for a stuck worker, one that ran out of memory or disk space (seen in its text), or
    /// crashed; null when none of these fits.</summary>
    public static string? FailureMessage(string? text, int exitCode, bool stuck)
    {
        var t = text ?? "";
        if (stuck)
            return "The audio engine stopped responding, so it was stopped. Please try again.";
        if (t.Contains("MemoryError") || t.Contains("bad_alloc") || t.Contains("Unable to allocate")
            || t.IndexOf("out of memory", StringComparison.OrdinalIgnoreCase) >= 0)
            return "The PC ran out of memory. Close other programs and try again.";
        if (t.Contains("No space left on device") || t.Contains("[Errno 28]")
            || t.IndexOf("not enough space on the disk", StringComparison.OrdinalIgnoreCase) >= 0)
            return "The disk is full. Free some space and try again.";
        if (Crashed(exitCode))
            return $"The audio engine crashed (code 0x{(uint)exitCode:X8}). Please try again.";
        return null;
    }
}
