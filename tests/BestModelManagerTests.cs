/*
 * Checks that BestModelManager refuses a download from the local server started by ServeZeros,
 * because the file does not match the official model. Each test starts a download with a progress
 * callback and a completion callback that receives an error message. It then checks IsDownloading,
 * IsInstalled and the staging folder. Cancel must stop at once, fire no completion callback and
 * remove the staging folder. A download started right after a cancel must still reach its own
 * result.
 */
using System.Net;

namespace SleeveDiscoPrep.Tests;

public class BestModelManagerTests : SupportFolder
{
    private readonly HttpListener _server;
    private readonly string _url;

    public BestModelManagerTests() => _server = ServeZeros(out _url);

    /// <summary>
    /// The staging folder sits beside the best-model folder. The tests take model.zip appearing in
    /// it as the sign that a transfer is under way.
    /// </summary>
    private static string Staging => Path.Combine(Path.GetDirectoryName(Paths.BestModelFolder)!, ".bs-roformer-download");

    [Fact]
    public void ADownloadThatIsNotTheOfficialModelIsRefused()
    {
        var best = new BestModelManager();
        var finished = new TaskCompletionSource<string?>();
        best.StartDownload(_url + "model.zip", _ => { }, error => finished.TrySetResult(error));
        // The 30-second limit makes a download that never reports back fail the test instead of
        // hanging it.
        Assert.True(finished.Task.Wait(30_000));
        Assert.Equal("The download didn’t match the official model, so it wasn’t used.", finished.Task.Result);
        Assert.False(best.IsInstalled());
        Assert.False(best.IsDownloading);
        Assert.False(Directory.Exists(Staging));
    }

    [Fact]
    public void CancelStopsTheDownloadQuietlyAndClearsItsFiles()
    {
        var best = new BestModelManager();
        bool finished = false;
        best.StartDownload(_url + "endless.zip", _ => { }, _ => finished = true);
        // Polls up to 300 times at 50 ms, about 15 seconds, so Cancel below catches the transfer
        // still running.
        for (int i = 0; i < 300 && !File.Exists(Path.Combine(Staging, "model.zip")); i++) Thread.Sleep(50);
        Assert.True(best.IsDownloading);

        best.Cancel();
        Assert.False(best.IsDownloading);
        // The half-second pause gives a cancelled transfer time to call back, so the next
        // assertion shows it stayed silent.
        Thread.Sleep(500);
        Assert.False(finished);
        Assert.False(Directory.Exists(Staging));
        Assert.Equal(false, best.State()["installed"]);
    }

    [Fact]
    public void ADownloadStartedRightAfterACancelIsNotBrokenByTheCancelledOne()
    {
        var best = new BestModelManager();
        best.StartDownload(_url + "endless.zip", _ => { }, _ => { });
        for (int i = 0; i < 300 && !File.Exists(Path.Combine(Staging, "model.zip")); i++) Thread.Sleep(50);

        best.Cancel();
        var finished = new TaskCompletionSource<string?>();
        // Started straight after Cancel, with no wait, so the cancelled download's leftovers
        // overlap this one; this one must still end in its own refusal.
        best.StartDownload(_url + "late/model.zip", _ => { }, error => finished.TrySetResult(error));
        Assert.True(best.IsDownloading);
        Assert.True(finished.Task.Wait(30_000));
        Assert.Equal("The download didn’t match the official model, so it wasn’t used.", finished.Task.Result);
    }

    public new void Dispose()
    {
        _server.Stop();
        base.Dispose();
    }
}
