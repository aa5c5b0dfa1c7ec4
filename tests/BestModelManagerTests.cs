using System.Net;
using System.Net.Sockets;

namespace SleeveDiscoPrep.Tests;

public class BestModelManagerTests : SupportFolder
{
    private readonly HttpListener _server = new();
    private readonly string _url;

    /// <summary>A download site on 127.0.0.1 that sends zeros: a few bytes, or a stream that never ends.</summary>
    public BestModelManagerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
        Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                var context = await _server.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool endless = context.Request.Url!.AbsolutePath.Contains("endless");
                        context.Response.SendChunked = endless;
                        if (!endless) context.Response.ContentLength64 = 4096;
                        var zeros = new byte[4096];
                        do
                        {
                            await context.Response.OutputStream.WriteAsync(zeros, 0, zeros.Length);
                            if (endless) await Task.Delay(20);
                        } while (endless);
                        context.Response.Close();
                    }
                    catch { }
                });
            }
        });
    }

    private static string Staging => Path.Combine(Path.GetDirectoryName(Paths.BestModelFolder)!, ".bs-roformer-download");

    [Fact]
    public void ADownloadThatIsNotTheOfficialModelIsRefused()
    {
        var best = new BestModelManager();
        var finished = new TaskCompletionSource<string?>();
        best.StartDownload(_url + "model.zip", _ => { }, error => finished.TrySetResult(error));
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
        for (int i = 0; i < 300 && !File.Exists(Path.Combine(Staging, "model.zip")); i++) Thread.Sleep(50);
        Assert.True(best.IsDownloading);

        best.Cancel();
        Assert.False(best.IsDownloading);
        Thread.Sleep(500);
        Assert.False(finished);
        Assert.False(Directory.Exists(Staging));
        Assert.Equal(false, best.State()["installed"]);
    }

    public new void Dispose()
    {
        _server.Stop();
        base.Dispose();
    }
}
