/*
 * Tests LibraryManager on a fresh support folder. Mixes are session JSON files in Sessions, audio
 * is <id>.wav files in Library, and the tests also cover a recovery record, clean-up into a bin
 * and an export log. Mix builds a state whose tracks point at audio ids, persists it and returns
 * it, so a test can add fields and save again. Each test checks what an operation must keep: audio
 * used by a saved mix, the open mix, the recovery record or the caller's list, recent audio, and
 * audio another mix shares.
 */
using System.Text.Json.Nodes;

namespace SleeveDiscoPrep.Tests;

public class LibraryManagerTests : SupportFolder
{
    private readonly LibraryManager _lib = new();

    private JsonObject Mix(string id, string name, params string[] audio)
    {
        // a[..4] takes the first four characters of the audio id for the track name and throws on
        // any id shorter than four.
        var tracks = new JsonArray(audio.Select(a => (JsonNode?)new JsonObject { ["id"] = a, ["name"] = "Stem " + a[..4] }).ToArray());
        var state = new JsonObject { ["id"] = id, ["name"] = name, ["tracks"] = tracks };
        _lib.PersistSession(state);
        return state;
    }

    [Fact]
    public void SavedMixIsListedAndItsRecoveryRecordComesBackWhileItsSourceExists()
    {
        var id = NewId();
        var source = NewId();
        Audio(source);
        var state = Mix(id, "Friday", source);
        state["disco"] = new JsonObject { ["sourceID"] = source };
        // Saved again after adding disco.sourceID; both the Sessions file and the recovery record
        // are read for it below.
        _lib.PersistSession(state);

        var listed = Assert.Single(_lib.ListMixes());
        Assert.Equal("Friday", listed["name"]!.GetValue<string>());
        // MainForm's load reads the mix back from its file in Sessions.
        Assert.Equal(source, JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Sessions, id + ".json")))!["disco"]!["sourceID"]!.GetValue<string>());
        var record = _lib.RecoveryRecord();
        Assert.Equal(id, record!["state"]!["id"]!.GetValue<string>());
        Assert.False(record["cleanExit"]!.GetValue<bool>());

        // Once the source audio is deleted, RecoveryRecord returns null, so a record is offered
        // only while that audio exists. An id that is not valid makes PersistSession throw.
        File.Delete(Path.Combine(Paths.Library, source + ".wav"));
        Assert.Null(_lib.RecoveryRecord());
        Assert.Throws<InvalidOperationException>(() => _lib.PersistSession(new JsonObject { ["id"] = "not-an-id" }));
    }

    [Fact]
    public void LibraryInfoAndCleanUpBinOnlyOldUnusedAudioAndEmptyMixesButNotTheOpenOne()
    {
        var used = NewId(); var unused = NewId(); var fresh = NewId(); var kept = NewId(); var recovered = NewId();
        // Audio takes a size in bytes and an age in minutes. unused is 3000 bytes, and fresh, at
        // one minute old, is too new to bin.
        Audio(used); Audio(unused, 3000); Audio(fresh, ageMinutes: 1); Audio(kept); Audio(recovered);
        Mix(NewId(), "Used", used);
        var empty = NewId(); Mix(empty, "Empty");
        var open = NewId(); Mix(open, "Open");
        // The recovery record protects the audio of a mix that was never saved.
        File.WriteAllText(Paths.RecoveryFile, new JsonObject
        {
            ["state"] = new JsonObject { ["id"] = NewId(), ["tracks"] = new JsonArray(new JsonObject { ["id"] = recovered }), ["disco"] = new JsonObject { ["sourceID"] = recovered } }
        }.ToJsonString());

        // kept is protected by the caller's list and open by being the open mix. That leaves only
        // unused as unused (1 file, 3000 bytes) and only the Empty mix as empty, although Open has
        // no tracks either.
        var info = _lib.BuildLibraryInfo(new[] { kept }, open);
        Assert.Equal(1, info["unusedCount"]);
        Assert.Equal(3000L, info["unusedBytes"]);
        Assert.Equal(new List<string> { empty }, info["empty"]);

        // The result is (files, bytes, mixes). One file of 3000 bytes and one mix go into a single
        // batch folder under TestBin holding two files, and a second run finds nothing more.
        Assert.Equal((1, 3000L, 1), _lib.CleanLibrary(new[] { kept }, open));
        Assert.False(File.Exists(Path.Combine(Paths.Library, unused + ".wav")));
        foreach (var stays in new[] { used, fresh, kept, recovered }) Assert.True(File.Exists(Path.Combine(Paths.Library, stays + ".wav")));
        Assert.Equal(new[] { "Open", "Used" }, _lib.ListMixes().Select(m => m["name"]!.GetValue<string>()).OrderBy(n => n));
        var batch = Assert.Single(Directory.GetDirectories(Paths.TestBin));
        Assert.Equal(2, Directory.GetFiles(batch).Length);
        Assert.Equal((0, 0L, 0), _lib.CleanLibrary(new[] { kept }, open));
    }

    [Fact]
    public void DeletingAMixBinsItsOwnAudioButKeepsAudioAnotherMixShares()
    {
        var own = NewId(); var shared = NewId();
        Audio(own, 500); Audio(shared, 700);
        // Registry entries for both audio ids show that deleting a mix drops the entry only for
        // audio that mix alone used.
        _lib.Registry[own] = new Dictionary<string, object> { ["name"] = "Own" };
        _lib.Registry[shared] = new Dictionary<string, object> { ["name"] = "Shared" };
        var doomed = NewId();
        Mix(doomed, "Doomed", own, shared);
        Mix(NewId(), "Survivor", shared);

        // The result is (files, bytes). Only own, at 500 bytes, is binned; shared, at 700 bytes,
        // stays because Survivor still uses it.
        Assert.Equal((1, 500L), _lib.DeleteMixes(new[] { doomed }, Array.Empty<string>()));
        Assert.False(File.Exists(Path.Combine(Paths.Library, own + ".wav")));
        Assert.True(File.Exists(Path.Combine(Paths.Library, shared + ".wav")));
        Assert.False(_lib.Registry.ContainsKey(own));
        Assert.True(_lib.Registry.ContainsKey(shared));
        // The bin holds one batch containing one folder named after the deleted mix, with its
        // track settings inside.
        var folder = Assert.Single(Directory.GetDirectories(Assert.Single(Directory.GetDirectories(Paths.TestBin))));
        Assert.Equal("Doomed", Path.GetFileName(folder));
        Assert.True(File.Exists(Path.Combine(folder, "Track settings.json")));
        Assert.Equal("Survivor", Assert.Single(_lib.ListMixes())["name"]!.GetValue<string>());
    }

    [Fact]
    public void DuplicateSharesTheAudioAndRenameTrimsCapsAndFallsBack()
    {
        var audio = NewId();
        Audio(audio);
        var id = NewId();
        Mix(id, "Set", audio);

        // The copy gets a new id but points at the same audio, so every saved mix lists that audio
        // as used. An unknown id gives null.
        var copy = _lib.DuplicateMix(id)!;
        Assert.NotEqual(id, copy);
        var files = _lib.LibraryFiles();
        Assert.All(_lib.SavedTracks(files), t => Assert.Contains(audio, t.used));
        Assert.Contains(_lib.ListMixes(), m => m["name"]!.GetValue<string>() == "Set copy");
        Assert.Null(_lib.DuplicateMix("missing"));

        // RenameMix trims the surrounding spaces and caps the name at 200 characters. A blank name
        // becomes Untitled Mix.
        _lib.RenameMix(id, "  " + new string('x', 250) + "  ");
        Assert.Equal(200, Name(id).Length);
        _lib.RenameMix(id, "   ");
        Assert.Equal("Untitled Mix", Name(id));
    }

    private static string Name(string id) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Sessions, id + ".json")))!["name"]!.GetValue<string>();

    [Fact]
    public void ExportLogPutsTheNewestFirstOncePerPathAndSaysWhichStillExist()
    {
        var first = Path.Combine(Paths.Support, "First.wav");
        File.WriteAllText(first, "x");
        _lib.RecordExport(first, "mix");
        _lib.RecordExport(Path.Combine(Support, "Gone.wav"), "mix");
        // Recording First.wav again moves it to the top with its new kind instead of adding a
        // second entry. Gone.wav was never written, so it is marked as not existing.
        var list = _lib.RecordExport(first, "stems");

        Assert.Equal(new[] { "First.wav", "Gone.wav" }, list.Select(e => e["name"]));
        Assert.Equal("stems", list[0]["kind"]);
        Assert.Equal(new object[] { true, false }, list.Select(e => e["exists"]));
        // 205 more entries push the log past its cap, and ReadExportLog returns only 200.
        for (int i = 0; i < 205; i++) _lib.RecordExport(Path.Combine(Support, $"{i}.wav"), "mix");
        Assert.Equal(200, _lib.ReadExportLog().Count);
    }
}
