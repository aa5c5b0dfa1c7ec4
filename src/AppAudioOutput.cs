/*
 * Streams 32-bit float stereo PCM through a 30-second BufferedWaveProvider, which a Meter wraps
 * and an output pulls from. The output is WasapiOut on the default or a matching active endpoint,
 * or PacedOutput for the virtual test device. Start stamps each stream with a token. Append
 * accepts chunks only while a meter exists and the token matches. FadeStop ramps the meter down,
 * then stops unless the meter was replaced. Stats counts one frame as 8 bytes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SleeveDiscoPrep;

/// <summary>Plays the page's audio (32-bit float stereo PCM, streamed in chunks) on the chosen output through
/// WASAPI. Smoke tests may also pick a virtual output that plays to nowhere at the real pace.</summary>
internal sealed class AppAudioOutput : IDisposable
{
    public const string VirtualTestUid = "virtual-test-output";
    private const string VirtualTestName = "Virtual test output";

    private readonly MMDeviceEnumerator _devices = new();
    private IDisposable? _player;
    private Meter? _meter;
    private string _token = "", _device = "";
    private int _sampleRate;
    /// <summary>
    /// Frames appended since the last Start (bytes / 8).
    /// </summary>
    private long _received;

    /// <summary>
    /// "" is the system's default output.
    /// </summary>
    public string DeviceUid { get; set; } = "";
    public bool AllowVirtualTestDevice { get; set; }
    public bool SilenceForTest { get; set; }

    public List<Dictionary<string, string>> OutputDevices()
    {
        var list = new List<Dictionary<string, string>>();
        try
        {
            foreach (var d in _devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                list.Add(new Dictionary<string, string> { ["uid"] = d.ID, ["name"] = d.FriendlyName });
        }
        catch (Exception ex) { AppLog.Write("Audio outputs could not be listed: " + ex.Message); }
        // Added after the real outputs, even when listing them failed.
        if (AllowVirtualTestDevice) list.Add(new Dictionary<string, string> { ["uid"] = VirtualTestUid, ["name"] = VirtualTestName });
        return list;
    }

    public void Start(string token, double sampleRate, int bufferFrames)
    {
        // If a later step throws, _meter stays null, so Append ignores chunks until a Start
        // succeeds.
        Stop();
        var buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat((int)sampleRate, 2))
        {
            // Once 30 seconds are queued, the part of a chunk that doesn't fit is discarded
            // instead of throwing.
            BufferDuration = TimeSpan.FromSeconds(30),
            DiscardOnBufferOverflow = true
        };
        var meter = new Meter(buffer);
        // Example: 4096 frames at 44100 Hz gives 92 ms; 256 frames at 48000 Hz gives 5, raised to
        // the 10 ms floor.
        int latencyMs = Math.Max(10, (int)(bufferFrames * 1000.0 / sampleRate));
        IDisposable player;
        string name;
        // Without AllowVirtualTestDevice, the virtual UID goes to the device lookup and fails as
        // disconnected.
        if (AllowVirtualTestDevice && DeviceUid == VirtualTestUid)
        {
            player = new PacedOutput(meter, latencyMs);
            name = VirtualTestName;
        }
        else
        {
            var device = DeviceUid.Length == 0
                ? _devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : _devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).FirstOrDefault(d => d.ID == DeviceUid)
                  ?? throw new InvalidOperationException("This audio output is disconnected.");
            var wasapi = new WasapiOut(device, AudioClientShareMode.Shared, true, latencyMs);
            wasapi.Init(meter);
            wasapi.Play();
            player = wasapi;
            name = device.FriendlyName;
        }
        // Stored only after playback has begun.
        _player = player;
        _meter = meter;
        _token = token;
        _sampleRate = (int)sampleRate;
        _received = 0;
        _device = name;
    }

    /// <summary>
    /// Chunks of another token (an older stream) are dropped.
    /// </summary>
    public void Append(byte[] bytes, string token)
    {
        var meter = _meter;
        // A local copy, because FadeStop's delayed Stop can clear _meter from another thread.
        if (meter == null || token != _token) return;
        // Zeroes the caller's array in place.
        if (SilenceForTest) Array.Clear(bytes, 0, bytes.Length);
        meter.Buffer.AddSamples(bytes, 0, bytes.Length);
        // Example: 4096 bytes is 512 frames.
        _received += bytes.Length / 8;
    }

    public void Stop()
    {
        var player = _player;
        _player = null;
        _meter = null;
        // _token, _received and _device survive, so Stats still describes the last stream.
        try { player?.Dispose(); } catch { }
    }

    /// <summary>
    /// A 30 ms fade, then Stop; a stream started in the meantime is left alone.
    /// </summary>
    public void FadeStop()
    {
        var meter = _meter;
        if (meter == null) return;
        // Example: 48000 Hz gives a 1440-frame fade.
        meter.FadeLength = Math.Max(1, _sampleRate * 30 / 1000);
        // The check leaves alone a meter installed by a Start in the meantime. It also skips a
        // second Stop when _meter is already null.
        Task.Delay(60).ContinueWith(_ => { if (ReferenceEquals(_meter, meter)) Stop(); });
    }

    public Dictionary<string, object> Stats()
    {
        var meter = _meter;
        return new Dictionary<string, object>
        {
            ["token"] = _token,
            ["sampleRate"] = _sampleRate,
            ["framesReceived"] = _received,
            ["framesPlayed"] = meter?.Played ?? 0,
            ["bufferedFrames"] = (meter?.Buffer.BufferedBytes ?? 0) / 8,
            ["underruns"] = meter?.Underruns ?? 0,
            ["device"] = _device
        };
    }

    public void Dispose() => Stop();

    /// <summary>Hands the buffered audio to the output, counting frames played and underruns, and fading out
    /// when asked.</summary>
    private sealed class Meter : IWaveProvider
    {
        public readonly BufferedWaveProvider Buffer;
        public long Played, Underruns;
        /// <summary>
        /// FadeLength 0 means no fade. FadeDone counts frames already faded.
        /// </summary>
        public int FadeLength, FadeDone;

        public Meter(BufferedWaveProvider buffer) => Buffer = buffer;

        public WaveFormat WaveFormat => Buffer.WaveFormat;

        public int Read(byte[] data, int offset, int count)
        {
            // Taken before Read, since Read may pad the rest with silence. Played then counts only
            // real audio.
            int available = Buffer.BufferedBytes;
            // Once audio has arrived, a read the buffer can't fill is an underrun.
            if (available < count && Played + available > 0) Underruns++;
            int n = Buffer.Read(data, offset, count);
            // Example: count 3840 with 1000 bytes buffered adds 125 frames.
            Played += Math.Min(available, count) / 8;
            if (FadeLength > 0)
            {
                var samples = MemoryMarshal.Cast<byte, float>(data.AsSpan(offset, n));
                for (int i = 0; i < samples.Length; i++)
                {
                    // Samples are interleaved L/R, so both halves of a frame get the same gain.
                    // With FadeLength 1440, frame 720 gets 0.5, and every frame from 1440 on is
                    // silent.
                    int frame = FadeDone + i / 2;
                    samples[i] *= frame >= FadeLength ? 0 : 1 - (float)frame / FadeLength;
                }
                FadeDone += samples.Length / 2;
            }
            return n;
        }
    }

    /// <summary>An output that plays to nowhere: it pulls from its source at the real pace on its own thread.</summary>
    internal sealed class PacedOutput : IDisposable
    {
        /// <summary>
        /// Volatile so the pacing thread sees Dispose.
        /// </summary>
        private volatile bool _stopped;

        public PacedOutput(IWaveProvider source, int latencyMs)
        {
            var format = source.WaveFormat;
            new Thread(() =>
            {
                var clock = Stopwatch.StartNew();
                // One second of audio, capping each read.
                var scratch = new byte[format.AverageBytesPerSecond];
                long pulled = 0;
                while (!_stopped)
                {
                    Thread.Sleep(Math.Max(5, latencyMs / 2));
                    // Example: 0.5 s at 48000 Hz with 8-byte frames is 24000 frames, or 192000
                    // bytes due.
                    long due = (long)(clock.Elapsed.TotalSeconds * format.SampleRate) * format.BlockAlign;
                    while (pulled < due && !_stopped)
                        pulled += source.Read(scratch, 0, (int)Math.Min(scratch.Length, due - pulled));
                }
            }) { IsBackground = true, Name = "paced audio output" }.Start();
        }

        /// <summary>
        /// Only raises the flag; the thread ends after its current sleep or read.
        /// </summary>
        public void Dispose() => _stopped = true;
    }
}
