/*
 * Registers with its own device enumerator on construction and calls the action, without details,
 * whenever an endpoint is added, removed or changes state, or the default render endpoint changes.
 * Property changes and capture default changes are ignored. Dispose unregisters it.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace SleeveDiscoPrep;

/// <summary>Tells the app when an audio output is added, removed, changes state or becomes the default.</summary>
internal sealed class AudioRouteWatcher : IMMNotificationClient, IDisposable
{
    private readonly Action _onChanged;
    private readonly MMDeviceEnumerator _devices = new();

    public AudioRouteWatcher(Action onChanged)
    {
        _onChanged = onChanged;
        _devices.RegisterEndpointNotificationCallback(this);
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => _onChanged();

    public void OnDeviceAdded(string pwstrDeviceId) => _onChanged();

    public void OnDeviceRemoved(string deviceId) => _onChanged();

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        if (flow == DataFlow.Render) _onChanged();
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    public void Dispose() => _devices.UnregisterEndpointNotificationCallback(this);
}
