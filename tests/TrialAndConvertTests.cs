/*
 * Checks the export trial counter and the audio converter, each test inside its own fresh support
 * folder from the base class. The trial test records exports and reads the counts back through the
 * JSON view. The conversion tests write a source file, run the converter into the library, then
 * either read the output's format or check the thrown message and that the library holds nothing.
 */
using NAudio.Wave;

namespace SleeveDiscoPrep.Tests;

public class TrialAndConvertTests : SupportFolder
{
    [Fact]
    public void TheTrialAllowsTenExportsAndThenRefuses()
    {
        Assert.True(TrialState.AllowsExport());
        // Nine of the ten exports leaves one, so export is still allowed; the one recorded next
        // uses up the limit.
        TrialState.RecordExport(9);
        Assert.True(TrialState.AllowsExport());
        Assert.Equal(1, TrialState.ToJson()["exportsLeft"]!.GetValue<int>());
        TrialState.RecordExport(1);
        Assert.False(TrialState.AllowsExport());
        TrialState.MarkWelcomeSeen();
        var shown = TrialState.ToJson();
        Assert.Equal(0, shown["exportsLeft"]!.GetValue<int>());
        Assert.Equal(10, shown["limit"]!.GetValue<int>());
        Assert.True(shown["welcomeSeen"]!.GetValue<bool>());
    }

    [Fact]
    public void AnyAudioBecomesTheStandardLibraryWav()
    {
        var source = Path.Combine(Paths.Support, "mono 22k.wav");
        using (var writer = new WaveFileWriter(source, new WaveFormat(22050, 16, 1)))
            for (int i = 0; i < 11025; i++) writer.WriteSample((float)Math.Sin(i * 0.1) * 0.5f);
        var dest = Path.Combine(Paths.Library, NewId() + ".wav");

        AudioConverter.ConvertToStandardWav(source, dest, Paths.ResourcesDir, Paths.PythonExe);

        using var reader = new WaveFileReader(dest);
        Assert.Equal(WaveFormatEncoding.IeeeFloat, reader.WaveFormat.Encoding);
        Assert.Equal(44100, reader.WaveFormat.SampleRate);
        Assert.Equal(2, reader.WaveFormat.Channels);
        Assert.InRange(reader.TotalTime.TotalSeconds, 0.49, 0.51);
    }

    [Fact]
    public void AFileThatIsNotAudioFailsWithTheReasonAndLeavesNothing()
    {
        var source = Path.Combine(Paths.Support, "notes.mp3");
        File.WriteAllText(source, "not audio");
        var dest = Path.Combine(Paths.Library, NewId() + ".wav");
        var error = Assert.Throws<InvalidOperationException>(() => AudioConverter.ConvertToStandardWav(source, dest, Paths.ResourcesDir, Paths.PythonExe));
        Assert.StartsWith("This file could not be read as audio", error.Message);
        // Looks at the whole library rather than just dest, so a leftover file under any name
        // fails the test.
        Assert.Empty(Directory.GetFiles(Paths.Library));
    }
}
