using System.Net;
using System.Net.Sockets;
using NAudio.Wave;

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

    /// <summary>A download site on 127.0.0.1 that sends zeros: 4096 bytes, under a path with "late" in it a second
    /// later, or under a path with "endless" in it a stream that never ends.</summary>
    protected static HttpListener ServeZeros(out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool endless = context.Request.Url!.AbsolutePath.Contains("endless");
                        if (context.Request.Url.AbsolutePath.Contains("late")) await Task.Delay(1000);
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
        return server;
    }

    /// <summary>A 16-bit mono 48 kHz WAV of noise with a hit on every beat at 120 BPM, the second of each bar low and
    /// strong.</summary>
    protected static string ClickTrack(string path, int seconds)
    {
        var random = new Random(1);
        using var writer = new WaveFileWriter(path, new WaveFormat(48000, 16, 1));
        for (int i = 0; i < 48000 * seconds; i++)
        {
            double t = i / 48000.0, sinceBeat = (t - 0.5) % 0.5, envelope = t >= 0.5 ? Math.Exp(-sinceBeat * 120) : 0;
            bool strong = t >= 0.5 && (int)((t - 0.5) / 0.5) % 4 == 1;
            double hit = envelope * ((strong ? 0.9 : 0.3) * Math.Sin(2 * Math.PI * 55 * sinceBeat) + 0.4 * (random.NextDouble() * 2 - 1));
            writer.WriteSample((float)(0.02 * (random.NextDouble() * 2 - 1) + hit));
        }
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DISCO_PREP_SUPPORT", null);
        try { Directory.Delete(Support, true); } catch { }
    }
}
