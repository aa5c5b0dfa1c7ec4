using System.Diagnostics;
using System.Text;

namespace SleeveDiscoPrep;

/// <summary>Turns any supported audio file into the library's standard WAV (44.1 kHz, stereo, 32-bit float) with
/// convert_audio.py.</summary>
internal static class AudioConverter
{
    public static void ConvertToStandardWav(string source, string dest, string resourcesDir, string pythonExe)
    {
        var psi = new ProcessStartInfo(pythonExe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        foreach (var a in new[] { "-I", "-B", Path.Combine(resourcesDir, "convert_audio.py"), source, dest }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both pipes are drained so the script can't block on a full one.
        var stderr = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            var why = stderr.Result.Trim();
            throw new InvalidOperationException(why.Length > 0 ? why : "The audio file could not be converted.");
        }
    }
}
