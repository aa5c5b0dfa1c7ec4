/*
 * Keeps track of a library of WAV files named by UUID, the saved mix JSON files in the sessions
 * folder, a crash-recovery record, a name registry and an export log. LibraryFiles lists the
 * valid-id WAVs. SavedTracks parses each session and intersects every UUID in its raw text with
 * those files. ProtectedAudio adds kept ids, partial stems and the recovery file's UUIDs.
 * BuildLibraryInfo, DeleteMixes and CleanLibrary combine these three passes to decide which audio
 * nothing references. Removals go through MoveToBin, and registry entries for removed audio are
 * dropped and the registry rewritten. Read errors are mostly swallowed, so corrupt files give
 * empty or partial results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SleeveDiscoPrep;

/// <summary>
/// Holds state across calls: Registry, the mix cache and the partial-stem and DJ-edit id sets.
/// LoadRegistry must run before Registry reflects what is on disk.
/// </summary>
internal sealed class LibraryManager
{
    /// <summary>
    /// Keys are audio ids, compared case-insensitively; values are flat maps built by ToDict, so
    /// they hold only string, bool, long and double values.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> Registry { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Merges into the existing Registry without clearing it, and skips entries that are not JSON
    /// objects. A missing file or a parse failure leaves Registry as it was.
    /// </summary>
    public void LoadRegistry()
    {
        try
        {
            if (!File.Exists(Paths.RegistryFile)) return;
            var node = JsonNode.Parse(File.ReadAllText(Paths.RegistryFile)) as JsonObject;
            if (node is null) return;
            foreach (var kv in node)
            {
                if (kv.Value is JsonObject o) Registry[kv.Key] = ToDict(o);
            }
        }
        catch { /* corrupt registry degrades to empty */ }
    }

    /// <summary>
    /// Write failures are swallowed, so the in-memory Registry can run ahead of the file until a
    /// later write succeeds.
    /// </summary>
    public void WriteRegistry()
    {
        try
        {
            Paths.AtomicWrite(Paths.RegistryFile, Paths.JsonText(Registry));
        }
        catch { }
    }

    // ---- Scanning -------------------------------------------------------

    public static Dictionary<string, object> ToDict(JsonObject obj)
    {
        var dict = new Dictionary<string, object>();
        foreach (var kv in obj)
        {
            // Only scalars survive; nested objects, arrays and nulls are dropped. The order of
            // tries decides the type: {"a":"x","b":true,"c":3,"d":3.5} gives string "x", bool
            // true, long 3 and double 3.5, because 3.5 fails the long test and falls through to
            // double.
            if (kv.Value is JsonValue v)
            {
                if (v.TryGetValue<string>(out var s)) { dict[kv.Key] = s; continue; }
                if (v.TryGetValue<bool>(out var b)) { dict[kv.Key] = b; continue; }
                if (v.TryGetValue<long>(out var l)) { dict[kv.Key] = l; continue; }
                if (v.TryGetValue<double>(out var d)) { dict[kv.Key] = d; continue; }
            }
        }
        return dict;
    }

    /// <summary>
    /// Not anchored, so it finds ids embedded anywhere in a larger string, such as inside a file
    /// name or a JSON value.
    /// </summary>
    private static readonly Regex UuidRegex =
        new(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}",
            RegexOptions.Compiled);
    // Mix cache: repeated library queries re-parse only the mixes whose file
    // changed (mtime-keyed), so a save doesn't freeze on I/O.
    private readonly Dictionary<string, (DateTime mtime, JsonObject state)> _mixCache = new();

    /// <summary>
    /// Returns mixes newest first by file write time. Cached JsonObjects are handed back as they
    /// are, so a caller that mutates one changes what later calls return.
    /// </summary>
    public List<JsonObject> ListMixes()
    {
        var items = new List<(DateTime, JsonObject)>();
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(Paths.Sessions)) return new();

        foreach (var file in Directory.EnumerateFiles(Paths.Sessions, "*.json"))
        {
            var name = Path.GetFileName(file);
            present.Add(name);
            var mtime = File.GetLastWriteTimeUtc(file);
            // A hit needs an exact write-time match; any change forces a re-parse. A file that
            // fails to parse keeps its stale cache entry but is left out of this result.
            if (_mixCache.TryGetValue(name, out var cached) && cached.mtime == mtime)
            {
                items.Add(cached);
                continue;
            }
            try
            {
                if (JsonNode.Parse(File.ReadAllText(file)) is JsonObject obj)
                {
                    _mixCache[name] = (mtime, obj);
                    items.Add((mtime, obj));
                }
            }
            catch { /* skip unreadable sessions */ }
        }
        // Drop cache entries for mixes deleted outside the app.
        foreach (var k in _mixCache.Keys.Where(k => !present.Contains(k)).ToList())
            _mixCache.Remove(k);
        // The sort is stable, so mixes with equal times keep the directory enumeration order.
        return items.OrderByDescending(r => r.Item1).Select(r => r.Item2).ToList();
    }

    /// <summary>
    /// Returns the whole record only if each link holds: an object state with a valid id, a disco
    /// object, a valid sourceID, and that id's WAV present in the library. Any other shape, or a
    /// GetValue on a non-string that throws, yields null.
    /// </summary>
    public JsonObject? RecoveryRecord()
    {
        try
        {
            if (!File.Exists(Paths.RecoveryFile)) return null;
            if (JsonNode.Parse(File.ReadAllText(Paths.RecoveryFile)) is not JsonObject obj) return null;
            if (obj["state"] is not JsonObject state) return null;
            if (!Paths.ValidId(state["id"]?.GetValue<string>())) return null;
            if (state["disco"] is not JsonObject disco) return null;
            var cand = disco["sourceID"]?.GetValue<string>();
            if (!Paths.ValidId(cand)) return null;
            if (!File.Exists(Path.Combine(Paths.Library, cand + ".wav"))) return null;
            return obj;
        }
        catch { return null; }
    }

    /// <summary>
    /// An invalid id throws before anything is written. A state without disco leaves any existing
    /// recovery file untouched.
    /// </summary>
    public void PersistSession(JsonObject state, bool cleanExit = false)
    {
        var id = state["id"]?.GetValue<string>();
        if (!Paths.ValidId(id)) throw new InvalidOperationException("Invalid mix");
        Paths.AtomicWrite(Path.Combine(Paths.Sessions, id + ".json"), state.ToJsonString());

        // Keep recovery current while there's a track worth protecting.
        if (state["disco"] != null)
        {
            // DeepClone is needed because a JsonNode can belong to only one parent; it keeps the
            // caller's state detached. "updated" is Unix seconds with a millisecond fraction.
            var record = new JsonObject
            {
                ["state"] = state.DeepClone(),
                ["cleanExit"] = cleanExit,
                ["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0
            };
            Paths.AtomicWrite(Paths.RecoveryFile, record.ToJsonString());
        }
    }

    // ---- Protecting live audio ------------------------------------------

    private static HashSet<string> ExtractUuids(string text)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Uppercased so results line up with the LibraryFiles keys.
        foreach (Match m in UuidRegex.Matches(text)) result.Add(m.Value.ToUpperInvariant());
        return result;
    }

    /// <summary>
    /// Name includes the .wav extension and is what callers combine with the library path to
    /// rebuild the file path.
    /// </summary>
    public sealed record LibFile(string Name, long Bytes, DateTime ModifiedUtc);

    /// <summary>(fileSize, modifiedUtc) for every UUID.wav, one directory pass.</summary>
    public Dictionary<string, LibFile> LibraryFiles()
    {
        var files = new Dictionary<string, LibFile>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(Paths.Library)) return files;
        foreach (var path in Directory.EnumerateFiles(Paths.Library, "*.wav"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // WAVs whose name is not a valid id are ignored entirely, so they are never sized,
            // counted as unused or moved.
            if (!Paths.ValidId(name)) continue;
            var fi = new FileInfo(path);
            files[name.ToUpperInvariant()] = new LibFile(fi.Name, fi.Length, fi.LastWriteTimeUtc);
        }
        return files;
    }

    /// <summary>
    /// Saved mixes + the audio ids each still references. Track files without
    /// a parseable id are skipped (nothing can be attributed to them).
    /// </summary>
    public List<(string id, string path, JsonObject state, HashSet<string> used)>
        SavedTracks(Dictionary<string, LibFile> files)
    {
        // Sessions that fail to parse or lack a valid id are skipped, so audio they mention is not
        // counted as used by anything here.
        var result = new List<(string, string, JsonObject, HashSet<string>)>();
        if (!Directory.Exists(Paths.Sessions)) return result;
        var known = new HashSet<string>(files.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(Paths.Sessions, "*.json"))
        {
            try
            {
                var text = File.ReadAllText(file);
                if (JsonNode.Parse(text) is not JsonObject state) continue;
                var id = state["id"]?.GetValue<string>();
                if (!Paths.ValidId(id)) continue;
                // Every UUID anywhere in the raw text counts, not just known fields, but only ids
                // with a WAV on disk survive the intersection. A mix's own id therefore drops out
                // unless a file shares it.
                var used = ExtractUuids(text);
                used.IntersectWith(known);
                result.Add((id!, file, state, used));
            }
            catch { }
        }
        return result;
    }

    /// <summary>Audio the app still needs: kept rows + every partial stem +
    /// every track the recovery record references (an autosave may not be in
    /// the roster yet — a full UUID scan is the honest answer).</summary>
    private HashSet<string> ProtectedAudio(IEnumerable<string> keep,
        HashSet<string>? excludingRecoveryOf = null)
    {
        // Unlike SavedTracks, recovery UUIDs are not intersected with the library, so the set may
        // hold ids that have no file.
        var prot = new HashSet<string>(keep.Select(x => x.ToUpperInvariant()),
            StringComparer.OrdinalIgnoreCase);
        foreach (var id in PartialStemIds) prot.Add(id.ToUpperInvariant());

        var record = RecoveryRecord()?["state"] as JsonObject;
        // The recovery file is rescanned only if RecoveryRecord validates, which includes its
        // source WAV existing, and its mix is not in excludingRecoveryOf. DeleteMixes passes the
        // doomed ids here so a record for a mix being deleted protects nothing.
        if (record?["id"]?.GetValue<string>() is string rid
            && excludingRecoveryOf?.Contains(rid) != true
            && File.Exists(Paths.RecoveryFile))
            foreach (var u in ExtractUuids(File.ReadAllText(Paths.RecoveryFile)))
                prot.Add(u);

        return prot;
    }

    /// <summary>
    /// An explicit "disco": null reads as null here, so {"tracks":[],"disco":null} counts as empty,
    /// while any non-empty tracks array does not.
    /// </summary>
    private static bool IsEmptyTrack(JsonObject s) =>
        (s["tracks"] is not JsonArray arr || arr.Count == 0) && s["disco"] is null;

    // ---- Library-in-Use --------------------------------------------------

    public Dictionary<string, object> BuildLibraryInfo(IEnumerable<string> keep, string current)
    {
        // All three scans read from disk afresh on each call; nothing is reused from ListMixes'
        // cache.
        var files = LibraryFiles();
        var tracks = SavedTracks(files);
        var prot = ProtectedAudio(keep);

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mixes = new Dictionary<string, object>();
        foreach (var (id, _, _, u) in tracks)
        {
            used.UnionWith(u);
            // Duplicate ids across session files overwrite, so the later one in enumeration wins.
            mixes[id] = new Dictionary<string, object> { ["files"] = u.ToList() };
        }

        // Unused = on disk, referenced by no saved mix, not protected, and
        // untouched in the last 30 minutes.
        var recent = DateTime.UtcNow.AddMinutes(-30);
        // A file written ten minutes ago stays out of unused even if nothing references it,
        // because the 30-minute cutoff guards audio still being produced.
        var unused = files
            .Where(kv => !used.Contains(kv.Key) && !prot.Contains(kv.Key)
                         && kv.Value.ModifiedUtc < recent)
            .ToList();

        // The current mix is never reported as empty, so an open mix is never offered for removal.
        var empty = tracks
            .Where(t => !string.Equals(t.id, current, StringComparison.OrdinalIgnoreCase)
                        && IsEmptyTrack(t.state))
            .Select(t => t.id)
            .ToList();

        var info = new Dictionary<string, object>
        {
            ["mixes"] = mixes,
            ["sizes"] = files.ToDictionary(kv => kv.Key, kv => kv.Value.Bytes),
            ["total"] = files.Values.Sum(f => f.Bytes),
            ["unusedCount"] = unused.Count,
            ["unusedBytes"] = unused.Sum(kv => kv.Value.Bytes),
            ["empty"] = empty,
        };
        // Test runs also report what has landed in the test bin, since nothing reaches the real
        // recycle bin.
        if (Paths.IsTestRun)
            info["bin"] = Directory.Exists(Paths.TestBin)
                ? Directory.EnumerateFileSystemEntries(Paths.TestBin).Select(Path.GetFileName).ToList()
                : new List<string?>();
        return info;
    }

    /// <summary>
    /// Naming order: a matching track entry in state with a non-empty name, then the registry's
    /// "name" string, then "Audio".
    /// </summary>
    private string StemName(string id, JsonObject? state)
    {
        if (state?["tracks"] is JsonArray tracks)
            foreach (var n in tracks)
                if (n is JsonObject o
                    && string.Equals(o["id"]?.GetValue<string>(), id, StringComparison.OrdinalIgnoreCase)
                    && o["name"]?.GetValue<string>() is { Length: > 0 } nm)
                    return nm;
        if (Registry.TryGetValue(id, out var reg) && reg.TryGetValue("name", out var n2)
            && n2 is string s && s.Length > 0) return s;
        return "Audio";
    }

    /// <summary>Fills a fresh batch folder, then sends it to the recycle bin
    /// (or the test bin during test runs).</summary>
    private static void MoveToBin(string title, Action<string> fill)
    {
        // The stamp uses local time with dots instead of colons, which Windows file names do not
        // allow.
        var stamp = DateTime.Now.ToString("d MMM yyyy HH.mm.ss");
        var deleting = Path.Combine(Paths.Support, "Deleting");
        Directory.CreateDirectory(deleting);
        var batch = Paths.UniquePath(deleting, "Disco Prep " + title + " " + stamp, "");
        Directory.CreateDirectory(batch);
        // If fill throws, the partly filled batch stays under Support/Deleting and is not binned.
        fill(batch);

        if (Paths.IsTestRun)
        {
            Directory.CreateDirectory(Paths.TestBin);
            Directory.Move(batch, Paths.UniquePath(Paths.TestBin, Path.GetFileName(batch), ""));
            return;
        }
        // Sends the whole batch folder to the recycle bin; only error dialogs are shown.
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
            batch,
            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
    }

    /// <summary>
    /// Returns the number of mix files moved and the bytes of audio moved with them.
    /// </summary>
    public (int mixes, long freed) DeleteMixes(IEnumerable<string> ids, IEnumerable<string> keep)
    {
        // Ids that fail ValidId are silently ignored; if none match a saved session, nothing is
        // touched and (0, 0) returns.
        var doomed = new HashSet<string>(ids.Where(Paths.ValidId), StringComparer.OrdinalIgnoreCase);
        var files = LibraryFiles();
        var tracks = SavedTracks(files);
        var going = tracks.Where(t => doomed.Contains(t.id)).ToList();
        if (going.Count == 0) return (0, 0);

        var stillUsed = ProtectedAudio(keep, doomed);
        // Audio still needed is the protected set plus everything referenced by surviving mixes.
        foreach (var t in tracks.Where(t => !doomed.Contains(t.id))) stillUsed.UnionWith(t.used);

        // Read before the move, which may bin the record's disco sourceID file and so void it.
        var recoveryId = RecoveryRecord()?["state"]?["id"]?.GetValue<string>();
        long freed = 0;
        var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each doomed mix gets its own folder holding its settings file and the audio nothing else
        // still needs. If doomed mixes A and B share file X, X goes only into whichever is
        // processed first, because moved excludes it afterwards and its bytes count once.
        MoveToBin(going.Count == 1 ? "deleted track" : "deleted tracks", batch =>
        {
            foreach (var t in going)
            {
                var name = Paths.SafeName(t.state["name"]?.GetValue<string>(), "Untitled Mix");
                var dest = Paths.UniquePath(batch, name, "");
                Directory.CreateDirectory(dest);
                File.Move(t.path, Path.Combine(dest, "Track settings.json"));
                foreach (var id in t.used.Except(stillUsed, StringComparer.OrdinalIgnoreCase)
                                          .Except(moved, StringComparer.OrdinalIgnoreCase)
                                          .OrderBy(x => x))
                {
                    if (!files.TryGetValue(id, out var fi)) continue;
                    var src = Path.Combine(Paths.Library, fi.Name);
                    if (!File.Exists(src)) continue;
                    // Audio is renamed to its stem name, with UniquePath keeping two stems of the
                    // same name from colliding.
                    File.Move(src, Paths.UniquePath(dest, Paths.SafeName(StemName(id, t.state), "Audio"), "wav"));
                    moved.Add(id);
                    freed += fi.Bytes;
                }
            }
        });

        // The recovery file is removed only when it belonged to a deleted mix; a failed delete is
        // ignored.
        if (recoveryId is not null && doomed.Contains(recoveryId))
            try { File.Delete(Paths.RecoveryFile); } catch { }

        var before = Registry.Count;
        // Only registry entries for audio actually moved are dropped, and the file is rewritten
        // only if something changed.
        foreach (var k in Registry.Keys.Where(k => moved.Contains(k)).ToList()) Registry.Remove(k);
        if (Registry.Count != before) WriteRegistry();
        return (going.Count, freed);
    }

    public (int removed, long freed, int empty) CleanLibrary(IEnumerable<string> keep, string current)
    {
        var files = LibraryFiles();
        var tracks = SavedTracks(files);
        // ProtectedAudio re-reads the recovery record, so an autosave that
        // landed between snapshot and confirmation is honoured here.
        var used = ProtectedAudio(keep);
        // Unlike BuildLibraryInfo, protection and saved-mix references merge into one set here.
        foreach (var t in tracks) used.UnionWith(t.used);

        var recent = DateTime.UtcNow.AddMinutes(-30);
        // Sorting by id makes the order, and so UniquePath's numbering of same-named stems,
        // repeatable.
        var unused = files
            .Where(kv => !used.Contains(kv.Key) && kv.Value.ModifiedUtc < recent)
            .OrderBy(kv => kv.Key)
            .ToList();
        var empty = tracks
            .Where(t => !string.Equals(t.id, current, StringComparison.OrdinalIgnoreCase)
                        && IsEmptyTrack(t.state))
            .ToList();
        // Returns early so that no empty batch folder is created or binned.
        if (unused.Count == 0 && empty.Count == 0) return (0, 0, 0);

        long bytes = 0;
        MoveToBin("unused audio", batch =>
        {
            foreach (var kv in unused)
            {
                var src = Path.Combine(Paths.Library, kv.Value.Name);
                if (!File.Exists(src)) continue;
                // With no state passed, the name comes only from the registry or falls back to
                // "Audio".
                File.Move(src, Paths.UniquePath(batch, Paths.SafeName(StemName(kv.Key, null), "Audio"), "wav"));
                bytes += kv.Value.Bytes;
            }
            foreach (var e in empty)
                if (File.Exists(e.path)) File.Move(e.path, Paths.UniquePath(batch, "Empty track", "json"));
        });

        // Registry entries go for every unused id, including any whose file vanished before the
        // move and so added no bytes.
        foreach (var kv in unused) Registry.Remove(kv.Key);
        WriteRegistry();
        return (unused.Count, bytes, empty.Count);
    }

    // ---- Mix actions ----------------------------------------------------

    /// <summary>Clone a mix under a fresh id with a " copy" name. The duplicate
    /// shares the original's audio by-id (single truth).</summary>
    public string? DuplicateMix(string id)
    {
        // Parse errors propagate here rather than returning null.
        if (!Paths.ValidId(id)) return null;
        var path = Path.Combine(Paths.Sessions, id + ".json");
        if (!File.Exists(path)) return null;
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject state) return null;

        // Audio is not copied; because the new file's raw text still holds the same audio UUIDs,
        // SavedTracks credits that audio to both mixes, so deleting one leaves it for the other.
        var newId = Guid.NewGuid().ToString();
        state["id"] = newId;
        // "Set" becomes "Set copy"; a missing name becomes "Untitled Mix copy".
        state["name"] = (state["name"]?.GetValue<string>() ?? "Untitled Mix") + " copy";
        Paths.AtomicWrite(Path.Combine(Paths.Sessions, newId + ".json"), state.ToJsonString());
        return newId;
    }

    public void RenameMix(string id, string? name)
    {
        if (!Paths.ValidId(id)) return;
        var path = Path.Combine(Paths.Sessions, id + ".json");
        if (!File.Exists(path)) return;
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject state) return;
        // Trimmed, cut to 200 characters, and blank becomes "Untitled Mix"; only the name field
        // changes.
        var n = (name ?? "").Trim();
        if (n.Length > 200) n = n.Substring(0, 200);
        state["name"] = string.IsNullOrEmpty(n) ? "Untitled Mix" : n;
        Paths.AtomicWrite(path, state.ToJsonString());
    }

    public void RevealMix(string id)
    {
        var files = LibraryFiles();
        var track = SavedTracks(files).FirstOrDefault(t =>
            string.Equals(t.id, id, StringComparison.OrdinalIgnoreCase));
        // The default tuple from FirstOrDefault has a null id, which means no saved mix matched,
        // so the library folder opens instead.
        if (track.id is null) { Paths.OpenInExplorer(Paths.Library, false); return; }
        // Selects one of the mix's audio files, taken in the set's enumeration order, or else the
        // session file itself.
        var target = track.used.Where(files.ContainsKey)
                         .Select(a => Path.Combine(Paths.Library, files[a].Name))
                         .FirstOrDefault()
                     ?? track.path;
        Paths.OpenInExplorer(target, selectFile: true);
    }

    // ---- Edit in DJ software (hand-off review) ---------------------------

    /// <summary>Forget an edit-stem id once nothing saved/recovered uses it
    /// (closing without handing off must not leave it resurrectable).</summary>
    public void DiscardDjEdit(IEnumerable<string> ids, string mix)
    {
        // The mix being edited is left out, so its own saved references do not keep an edit alive;
        // only other saved mixes do.
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in SavedTracks(LibraryFiles()))
            if (!string.Equals(t.id, mix, StringComparison.OrdinalIgnoreCase))
                referenced.UnionWith(t.used);

        bool changed = false;
        foreach (var id in ids)
        {
            // An id is deleted only if it is valid, was recorded as a DJ edit, and no other saved
            // mix uses it.
            if (!Paths.ValidId(id) || !DjEditIds.Contains(id) || referenced.Contains(id)) continue;
            DjEditIds.Remove(id);
            try { File.Delete(Path.Combine(Paths.Library, id + ".wav")); } catch { }
            Registry.Remove(id);
            changed = true;
        }
        if (changed) WriteRegistry();
    }
    /// <summary>
    /// ProtectedAudio always protects every id in PartialStemIds; DjEditIds limits what
    /// DiscardDjEdit may delete.
    /// </summary>
    public HashSet<string> PartialStemIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> DjEditIds { get; } = new(StringComparer.OrdinalIgnoreCase);

    // ---- Export log ------------------------------------------------------

    public List<Dictionary<string, object>> ReadExportLog()
    {
        // A missing, unreadable or non-array log gives an empty list; non-object entries are
        // dropped.
        try
        {
            if (!File.Exists(Paths.ExportLogFile)) return new();
            var arr = JsonNode.Parse(File.ReadAllText(Paths.ExportLogFile)) as JsonArray;
            if (arr is null) return new();
            var result = new List<Dictionary<string, object>>();
            foreach (var n in arr)
                if (n is JsonObject o) result.Add(ToDict(o));
            return result;
        }
        catch { return new(); }
    }

    /// <summary>Record an export (newest first, deduped by path, capped).
    /// Returns the refreshed presentation list (existence checked now).</summary>
    public List<Dictionary<string, object>> RecordExport(string path, string kind)
    {
        // Entries with the same path, ignoring case, are removed before the new one is put first,
        // so re-exporting moves an entry to the top instead of duplicating it.
        var entries = ReadExportLog()
            .Where(e => !string.Equals(e.GetValueOrDefault("path")?.ToString(), path,
                                        StringComparison.OrdinalIgnoreCase))
            .ToList();
        entries.Insert(0, new Dictionary<string, object>
        {
            ["path"] = path,
            ["name"] = Path.GetFileName(path),
            ["kind"] = kind,
            ["date"] = DateTime.UtcNow.ToString("O"),
        });
        // Keeps the 200 newest entries.
        if (entries.Count > 200) entries = entries.Take(200).ToList();
        try { Paths.AtomicWrite(Paths.ExportLogFile, Paths.JsonText(entries)); }
        catch { }
        // The result is re-read from disk, so a failed write returns the old log.
        return GetExportsWithExists();
    }

    public List<Dictionary<string, object>> GetExportsWithExists() =>
        ReadExportLog().Select(e =>
        {
            // Works on a copy so "exists" is never written back into the log.
            var copy = new Dictionary<string, object>(e);
            var p = copy.GetValueOrDefault("path")?.ToString() ?? "";
            copy["exists"] = File.Exists(p) || Directory.Exists(p);
            return copy;
        }).ToList();

    public void RevealExport(string path)
    {
        // Only paths the log knows — no arbitrary-file reveal.
        if (!ReadExportLog().Any(e => string.Equals(
                e.GetValueOrDefault("path")?.ToString(), path, StringComparison.OrdinalIgnoreCase)))
            return;
        // A logged file is selected in its folder; a logged directory is opened.
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        Paths.OpenInExplorer(path, selectFile: File.Exists(path));
    }
}
