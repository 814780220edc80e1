// Stand-in for Windows' media session service, Windows.Media.Control (net10.0 only): the media
// sessions of the state file, each playing its tracks as a player would.
using Calvanix.MediaBridge;
using Windows.Foundation;
using Windows.Storage.Streams;
using Status = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus;

namespace Windows.Media.Control;

internal enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

internal sealed class SessionsChangedEventArgs;

internal sealed class MediaPropertiesChangedEventArgs;

internal sealed class PlaybackInfoChangedEventArgs;

internal sealed class TimelinePropertiesChangedEventArgs;

internal sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(
    string? Title, string? Artist, string? AlbumTitle, string? AlbumArtist, IRandomAccessStreamReference? Thumbnail);

internal sealed record GlobalSystemMediaTransportControlsSessionPlaybackControls(
    bool IsPlayEnabled, bool IsPauseEnabled, bool IsNextEnabled, bool IsPreviousEnabled, bool IsPlaybackPositionEnabled);

internal sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(
    Status PlaybackStatus, GlobalSystemMediaTransportControlsSessionPlaybackControls Controls);

internal sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(
    TimeSpan StartTime, TimeSpan EndTime, TimeSpan Position, DateTimeOffset LastUpdatedTime);

internal sealed class GlobalSystemMediaTransportControlsSessionManager
{
    private List<GlobalSystemMediaTransportControlsSession> sessions = [];
    private DateTime stamp;

    public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs>? SessionsChanged;

    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
    {
        var previous = sessions;
        // A session already known keeps its object and its state.
        if (WindowsState.Changed(ref stamp) is { } state)
            sessions = [.. (state.Media ?? []).Select(item => previous.Find(known => known.SourceAppUserModelId == item.AppId) ?? new(item))];
        if (!sessions.SequenceEqual(previous)) SessionsChanged?.Invoke(this, new());
        return sessions;
    }
}

internal sealed class GlobalSystemMediaTransportControlsSession(MediaItem item)
{
    private readonly List<TrackItem> tracks = item.Tracks ?? [];
    private Status status = Enum.Parse<Status>(item.Status, ignoreCase: true);
    private int track = item.Track;
    private TimeSpan position = TimeSpan.FromMilliseconds(item.PositionMs);
    private DateTimeOffset updated = DateTimeOffset.UtcNow;

    public string SourceAppUserModelId => item.AppId;

    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

    private TrackItem? Current => track >= 0 && track < tracks.Count ? tracks[track] : null;
    private TimeSpan Duration => TimeSpan.FromMilliseconds(Current?.DurationMs ?? 0);
    private bool CanPlay => status != Status.Playing;
    private bool CanPause => status == Status.Playing;
    private bool CanNext => track < tracks.Count - 1;
    private bool CanPrevious => track > 0;
    private bool CanSeek => Duration > TimeSpan.Zero;

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() => Task.FromResult(
        new GlobalSystemMediaTransportControlsSessionMediaProperties(Current?.Title, Current?.Artist, Current?.Album, Current?.AlbumArtist,
            string.IsNullOrEmpty(Current?.Art) ? null : new RandomAccessStreamReference(WindowsState.Beside(Current.Art))));

    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() =>
        new(status, new(CanPlay, CanPause, CanNext, CanPrevious, CanSeek));

    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() =>
        new(TimeSpan.Zero, Duration, position, updated);

    public Task<bool> TryPlayAsync() => Change(CanPlay, () => status = Status.Playing, PlaybackInfoChanged);

    public Task<bool> TryPauseAsync() => Change(CanPause, () => status = Status.Paused, PlaybackInfoChanged);

    public Task<bool> TryTogglePlayPauseAsync() => CanPause ? TryPauseAsync() : TryPlayAsync();

    public Task<bool> TrySkipNextAsync() => Change(CanNext, () => Skip(1), MediaPropertiesChanged);

    public Task<bool> TrySkipPreviousAsync() => Change(CanPrevious, () => Skip(-1), MediaPropertiesChanged);

    public Task<bool> TryChangePlaybackPositionAsync(long ticks) =>
        Change(CanSeek && ticks <= Duration.Ticks, () => position = TimeSpan.FromTicks(ticks), TimelinePropertiesChanged);

    private void Skip(int step)
    {
        track += step;
        position = TimeSpan.Zero;
    }

    // A control the session can't take changes nothing; a change dates the state and is announced.
    private Task<bool> Change<T>(bool allowed, Action change, TypedEventHandler<GlobalSystemMediaTransportControlsSession, T>? changed) where T : new()
    {
        if (!allowed) return Task.FromResult(false);
        change();
        updated = DateTimeOffset.UtcNow;
        changed?.Invoke(this, new());
        return Task.FromResult(true);
    }
}
