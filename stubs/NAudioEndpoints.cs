// Stand-in for the Windows audio endpoints behind NAudio's WASAPI classes (MMDeviceEnumerator, MMDevice,
// WasapiOut), which need Windows' Core Audio COM objects and a sound device. It offers a short fixed list of
// outputs and a WasapiOut that pulls from its provider at the real pace on its own thread, playing to nowhere.
// These source types take the place of NAudio's types of the same names (warning CS0436).
using NAudio.CoreAudioApi.Interfaces;
using SleeveDiscoPrep;

namespace NAudio.CoreAudioApi
{
    public sealed class MMDevice
    {
        internal MMDevice(string id, string friendlyName)
        {
            ID = id;
            FriendlyName = friendlyName;
        }

        public string ID { get; }
        public string FriendlyName { get; }
    }

    public sealed class MMDeviceEnumerator
    {
        private static readonly MMDevice[] Outputs =
        {
            new("{0.0.0.00000000}.{stand-in-speakers}", "Speakers (stand-in)"),
            new("{0.0.0.00000000}.{stand-in-headphones}", "Headphones (stand-in)")
        };
        private static readonly List<IMMNotificationClient> Clients = new();

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            dataFlow == DataFlow.Capture ? Array.Empty<MMDevice>() : Outputs;

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Outputs[0];

        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (Clients) Clients.Add(client);
            return 0;
        }

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (Clients) Clients.Remove(client);
            return 0;
        }
    }
}

namespace NAudio.Wave
{
    public sealed class WasapiOut : IDisposable
    {
        private readonly int _latency;
        private IWaveProvider? _source;
        private IDisposable? _playing;

        public WasapiOut(NAudio.CoreAudioApi.MMDevice device, NAudio.CoreAudioApi.AudioClientShareMode shareMode, bool useEventSync, int latency) =>
            _latency = latency;

        public void Init(IWaveProvider waveProvider) => _source = waveProvider;

        public void Play() => _playing ??= new AppAudioOutput.PacedOutput(_source!, _latency);

        public void Dispose() => _playing?.Dispose();
    }
}
