/*
 * Tests rules in Paths and AppLog that need no running program. They cover which ids are valid,
 * how text becomes a file name, how UniquePath numbers repeats, that AtomicWrite replaces a file
 * whole, and which worker failures get a plain message.
 */
namespace SleeveDiscoPrep.Tests;

public class RulesTests : SupportFolder
{
    [Fact]
    public void IdsAreGuidsInTheirLongFormInEitherCase()
    {
        var id = Guid.NewGuid().ToString();
        Assert.True(Paths.ValidId(id));
        Assert.True(Paths.ValidId(id.ToUpperInvariant()));
        // The N format has no hyphens, so it is refused, and so is a path-like prefix.
        Assert.False(Paths.ValidId(Guid.NewGuid().ToString("N")));
        Assert.False(Paths.ValidId("../" + id[3..]));
        Assert.False(Paths.ValidId(null));
    }

    [Fact]
    public void FileNamesLoseWhatWindowsRefusesAndRepeatsAreNumbered()
    {
        Assert.Equal("ACDC Live", Paths.SafeName("AC/DC: Live?", "Track"));
        Assert.Equal("Track", Paths.SafeName(" ..<>.. ", "Track"));
        // con is a reserved Windows device name, so it falls back to the default.
        Assert.Equal("Track", Paths.SafeName("con", "Track"));
        Assert.Equal("Mix", Paths.SafeName(null, "Mix"));

        var folder = Paths.Support;
        // Mix.wav is taken by a file and then Mix 2.wav by a folder, so the third call gives Mix
        // 3.wav; a folder counts as taken too.
        File.WriteAllText(Paths.UniquePath(folder, "Mix", "wav"), "");
        Directory.CreateDirectory(Paths.UniquePath(folder, "Mix", "wav"));
        Assert.Equal(Path.Combine(folder, "Mix 3.wav"), Paths.UniquePath(folder, "Mix", "wav"));
        // An empty extension gives a bare name with no dot.
        Assert.Equal(Path.Combine(folder, "Mix"), Paths.UniquePath(folder, "Mix", ""));
    }

    [Fact]
    public void AnAtomicWriteReplacesTheWholeFileAndLeavesNoTempFile()
    {
        var file = Path.Combine(Paths.Support, "settings.json");
        // A long write followed by a short one shows that none of the old content is left past the
        // new end.
        Paths.AtomicWrite(file, "{\"a\":1,\"long\":\"" + new string('x', 5000) + "\"}");
        Paths.AtomicWrite(file, "{}");
        Assert.Equal("{}", File.ReadAllText(file));
        // settings.json is the only match for settings*, so no temporary file is left beside it.
        Assert.Equal(new[] { file }, Directory.GetFiles(Paths.Support, "settings*"));
    }

    [Fact]
    public void WorkerFailuresGetPlainWords()
    {
        // unchecked wraps the hex value, which is above int.MaxValue, into the negative int that
        // holds the exit code.
        int crash = unchecked((int)0xC0000005);
        Assert.True(AppLog.Crashed(crash));
        Assert.False(AppLog.Crashed(1));
        // With the third argument true the message is about the engine not responding, whatever
        // the output. Otherwise memory or disk text picks a matching message, a crash code gives
        // its code in hex, and an ordinary error with exit 1 gives null.
        Assert.StartsWith("The audio engine stopped responding", AppLog.FailureMessage("", 0, true));
        Assert.StartsWith("The PC ran out of memory", AppLog.FailureMessage("numpy.core._exceptions.MemoryError: Unable to allocate", crash, false));
        Assert.StartsWith("The disk is full", AppLog.FailureMessage("OSError: [Errno 28] No space left on device", 1, false));
        Assert.Equal("The audio engine crashed (code 0xC0000005). Please try again.", AppLog.FailureMessage("", crash, false));
        Assert.Null(AppLog.FailureMessage("ValueError: bad input", 1, false));
    }
}
