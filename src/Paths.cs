using System.Diagnostics;
using System.Text.Json;

namespace SleeveDiscoPrep;

/// <summary>Where the app and its data live, and the small file helpers every part shares.</summary>
internal static class Paths
{
    public static bool IsTestRun { get; set; }

    public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;
    public static string ResourcesDir => Path.Combine(AppDir, "Resources");
    /// <summary>
    /// The app's embedded Python.
    /// </summary>
    public static string PythonExe => Path.Combine(AppDir, "python", "python.exe");

    /// <summary>
    /// DISCO_PREP_SUPPORT gives tests and QA runs a folder of their own.
    /// </summary>
    public static string Support
    {
        get
        {
            var set = Environment.GetEnvironmentVariable("DISCO_PREP_SUPPORT");
            var path = !string.IsNullOrEmpty(set) ? set! :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sleeve Disco Prep");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    // The folders jobs write into are created whenever they are asked for, so they always exist.
    public static string Library => Folder("Library");
    public static string Sessions => Folder("Sessions");
    public static string Jobs => Folder("Jobs");
    public static string TestBin => Path.Combine(Support, "Test Bin");
    /// <summary>
    /// Its parent also holds the download's staging folder.
    /// </summary>
    public static string BestModelFolder => Path.Combine(Support, "Models", "bs-roformer");
    public static string RegistryFile => Path.Combine(Support, "library.json");
    public static string RecoveryFile => Path.Combine(Support, "recovery.json");
    public static string SettingsFile => Path.Combine(Support, "settings.json");
    public static string ExportLogFile => Path.Combine(Support, "exports.json");
    public static string GraphicsCardOffFile => Path.Combine(Support, "graphics-card-off.txt");

    private static string Folder(string name)
    {
        var path = Path.Combine(Support, name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A GUID in its 36-character form, in either case.
    /// </summary>
    public static bool ValidId(string? id) => id is { Length: 36 } && Guid.TryParseExact(id, "D", out _);

    /// <summary>Writes a temp file beside the target, then swaps it in, so a crash never leaves half a file.</summary>
    public static void AtomicWrite(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, text);
        try
        {
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    public static string JsonText(object? value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Characters Windows refuses in file names are dropped; an empty or reserved result gives the fallback.
    /// </summary>
    public static string SafeName(string? name, string fallback)
    {
        var cleaned = new string((name ?? "").Where(c => c >= ' ' && "<>:\"/\\|?*".IndexOf(c) < 0).ToArray()).Trim();
        if (cleaned.Length > 120) cleaned = cleaned.Substring(0, 120);
        cleaned = cleaned.TrimEnd('.', ' ');
        var stem = cleaned.Split('.')[0].Trim().ToUpperInvariant();
        bool reserved = stem is "CON" or "PRN" or "AUX" or "NUL"
            || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3]));
        return cleaned.Length == 0 || reserved ? fallback : cleaned;
    }

    /// <summary>
    /// folder/name.extension ("" means no extension), numbered " 2", " 3"… while that path exists.
    /// </summary>
    public static string UniquePath(string folder, string name, string extension)
    {
        var ext = extension.Length > 0 ? "." + extension : "";
        var path = Path.Combine(folder, name + ext);
        for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{name} {n}{ext}");
        return path;
    }

    public static void OpenInExplorer(string path, bool selectFile = false)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", selectFile ? $"/select,\"{path}\"" : $"\"{path}\"") { UseShellExecute = false });
        }
        catch (Exception ex) { AppLog.Write("Could not open the folder: " + ex.Message); }
    }
}
