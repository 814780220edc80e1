// Stand-in for Windows' Core Audio (net10.0 only): one active render device holding the audio
// sessions of the state file, each keeping the volume that calls give it.
namespace Calvanix.MediaBridge;

internal sealed class MMDeviceEnumeratorComObject : IMMDeviceEnumerator
{
    public int EnumAudioEndpoints(int dataFlow, uint stateMask, out IMMDeviceCollection devices)
    {
        var render = dataFlow == CoreAudio.eRender && (stateMask & CoreAudio.DEVICE_STATE_ACTIVE) != 0;
        devices = new AudioDevices(render ? [AudioDevice.Render] : []);
        return 0;
    }
}

internal sealed class AudioDevices(AudioDevice[] devices) : IMMDeviceCollection
{
    public int GetCount(out int count) { count = devices.Length; return 0; }

    public int Item(int index, out IMMDevice device) { device = devices[index]; return 0; }
}

internal sealed class AudioDevice : IMMDevice, IAudioSessionManager2
{
    public static readonly AudioDevice Render = new();
    private List<AudioSession> sessions = [];
    private DateTime stamp;

    public int Activate(ref Guid iid, uint context, nint parameters, out object instance) { instance = this; return 0; }

    public int GetSessionEnumerator(out IAudioSessionEnumerator enumerator)
    {
        lock (this)
        {
            // A session already known keeps its object and its volume.
            if (WindowsState.Changed(ref stamp) is { } state)
                sessions = [.. (state.Audio ?? []).Select(item => sessions.Find(known => known.Id == item.Id) ?? new(item))];
            enumerator = new AudioSessions([.. sessions]);
        }
        return 0;
    }

    int IAudioSessionManager2.GetAudioSessionControl() => AudioSession.NotImplemented;
    int IAudioSessionManager2.GetSimpleAudioVolume() => AudioSession.NotImplemented;
}

internal sealed class AudioSessions(AudioSession[] sessions) : IAudioSessionEnumerator
{
    public int GetCount(out int count) { count = sessions.Length; return 0; }

    public int GetSession(int index, out IAudioSessionControl2 session) { session = sessions[index]; return 0; }
}

internal sealed class AudioSession(AudioItem item) : IAudioSessionControl2, ISimpleAudioVolume
{
    public const int NotImplemented = unchecked((int)0x80004001);
    private float volume = item.Volume;

    public string Id => item.Id;

    public int GetState(out int state) { state = item.Expired ? CoreAudio.AudioSessionStateExpired : 1; return 0; }

    public int GetSessionInstanceIdentifier(out string identifier) { identifier = item.Id; return 0; }

    public int GetProcessId(out uint processId) { processId = item.ProcessId; return 0; }

    public int SetMasterVolume(float level, ref Guid context) { volume = level; return 0; }

    public int GetMasterVolume(out float level) { level = volume; return 0; }

    public int GetMute(out bool muted) { muted = item.Muted; return 0; }

    // slots that SpotifyAudio never calls
    int IAudioSessionControl2.GetDisplayName() => NotImplemented;
    int IAudioSessionControl2.SetDisplayName() => NotImplemented;
    int IAudioSessionControl2.GetIconPath() => NotImplemented;
    int IAudioSessionControl2.SetIconPath() => NotImplemented;
    int IAudioSessionControl2.GetGroupingParam() => NotImplemented;
    int IAudioSessionControl2.SetGroupingParam() => NotImplemented;
    int IAudioSessionControl2.RegisterAudioSessionNotification() => NotImplemented;
    int IAudioSessionControl2.UnregisterAudioSessionNotification() => NotImplemented;
    int IAudioSessionControl2.GetSessionIdentifier() => NotImplemented;
    int ISimpleAudioVolume.SetMute() => NotImplemented;
}
