/*
 * Tracks the Spotify session that Windows publishes through the global media transport controls.
 * It turns the session's metadata, playback and timeline into a JSON state object and emits it
 * through Output as a "media" event whenever it changes. RefreshAsync is the single path for every
 * update: it runs one at a time behind a semaphore, picks a Spotify session, rewires change
 * handlers, reads the state and hands it to Publish. It runs at start, every 3 seconds, 120 ms
 * after any session or property event, and before each snapshot or command. Publish keeps the
 * latest state for snapshots and suppresses repeats unless the position jumps.
 */
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Calvanix.MediaBridge;

// Pilote la session Spotify uniquement. Aucun
// secret : Windows republie l'état du lecteur déjà ouvert par l'utilisateur.
internal sealed class SpotifyMedia
{
    /// <summary>
    /// Thumbnail streams that are empty or larger than this many bytes produce no art.
    /// </summary>
    private const int MaxArtBytes = 1_500_000;
    /// <summary>
    /// Art reads allowed per track key before the code stops trying.
    /// </summary>
    private const int MaxArtTries = 6;
    private readonly Output output;
    private GlobalSystemMediaTransportControlsSessionManager? manager;
    private GlobalSystemMediaTransportControlsSession? session;
    private TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? onProperties;
    private TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? onPlayback;
    private TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? onTimeline;
    /// <summary>
    /// Lets only one refresh run at a time, because the poll loop, change events and callers all
    /// refresh and share the session, art and sent* fields.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// JSON of the last emitted state without its position fields, compared in Publish to skip
    /// unchanged states.
    /// </summary>
    private string signature = "";
    // Modèle local : estimation entre deux envois + détection des seeks.
    private double sentPosition;
    /// <summary>
    /// Unix-millisecond anchor at which sentPosition was measured.
    /// </summary>
    private long sentPositionAt;
    private bool sentPlaying;
    /// <summary>
    /// Title/artist/album key of the track that the cached art belongs to.
    /// </summary>
    private string artKey = "";
    private string art = "";
    private int artTries;
    /// <summary>
    /// Starts as the absent state, so a snapshot taken before any refresh reports Spotify as not
    /// present.
    /// </summary>
    private JsonObject last = Absent();

    public SpotifyMedia(Output output) => this.output = output;

    /// <summary>
    /// Must run before the other members, since FindSpotify returns null until manager is set. The
    /// first refresh is awaited; the poll loop runs on its own and ends when the token cancels
    /// Task.Delay.
    /// </summary>
    public async Task StartAsync(CancellationToken token)
    {
        manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        manager.SessionsChanged += (_, _) => Schedule();
        await RefreshAsync();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Polling catches changes that no event reported, including sessions that
                    // appear or vanish.
                    await Task.Delay(3000, token);
                    await RefreshAsync();
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    /// <summary>
    /// Returns a deep copy, so callers cannot alter the cached state.
    /// </summary>
    public async Task<JsonObject> SnapshotAsync()
    {
        await RefreshAsync();
        return (JsonObject)last.DeepClone();
    }

    /// <summary>
    /// Throws when no Spotify session exists or the action is unknown; done is whatever Windows
    /// reports for the request. For seek, positionMs is clamped at 0 and converted to ticks, e.g.
    /// 1500 ms becomes 15,000,000 ticks.
    /// </summary>
    public async Task<JsonObject> ControlAsync(string action, double positionMs)
    {
        await RefreshAsync();
        var current = session ?? throw new InvalidOperationException("Spotify n'est pas ouvert sur ce PC.");
        bool done = action switch
        {
            "play" => await current.TryPlayAsync(),
            "pause" => await current.TryPauseAsync(),
            "toggle" => await current.TryTogglePlayPauseAsync(),
            "next" => await current.TrySkipNextAsync(),
            "previous" => await current.TrySkipPreviousAsync(),
            "seek" => await current.TryChangePlaybackPositionAsync((long)(Math.Max(0, positionMs) * TimeSpan.TicksPerMillisecond)),
            _ => throw new InvalidOperationException("Action inconnue : " + action),
        };
        Schedule();     // confirme l'effet sans attendre l'intervalle
        return new JsonObject { ["done"] = done };
    }

    /// <summary>
    /// Null or blank ids are rejected. Otherwise the id matches either when it is a path ending in
    /// Spotify.exe or when it starts with the package prefix, both compared case-insensitively.
    /// </summary>
    private static bool IsSpotify(string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return false;
        if (Path.GetFileName(appId).Equals("Spotify.exe", StringComparison.OrdinalIgnoreCase)) return true;
        return appId.StartsWith("SpotifyAB.SpotifyMusic", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fire-and-forget refresh after 120 ms. A burst of events queues one refresh each, and the
    /// gate runs them one after another.
    /// </summary>
    private void Schedule() => _ = Task.Run(async () => { await Task.Delay(120); await RefreshAsync(); });

    // Spotify peut exposer plusieurs sessions : on retient celle en lecture.
    private GlobalSystemMediaTransportControlsSession? FindSpotify()
    {
        if (manager == null) return null;
        GlobalSystemMediaTransportControlsSession? fallback = null;
        foreach (var item in manager.GetSessions())
        {
            string? id;
            // Reading the id can throw for a session that is closing, so that session is skipped.
            try { id = item.SourceAppUserModelId; } catch { continue; }
            if (!IsSpotify(id)) continue;
            // The first Spotify session is kept in case none of them is playing.
            fallback ??= item;
            try { if (item.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) return item; }
            catch { /* état illisible : on tente la suivante */ }
        }
        return fallback;
    }

    /// <summary>
    /// Does nothing if the session is unchanged. The handlers are kept in fields because
    /// unsubscribing needs the same delegate instances that were added. Unsubscribe errors from a
    /// closed session are ignored.
    /// </summary>
    private void Attach(GlobalSystemMediaTransportControlsSession? next)
    {
        if (ReferenceEquals(next, session)) return;
        if (session != null)
        {
            try
            {
                if (onProperties != null) session.MediaPropertiesChanged -= onProperties;
                if (onPlayback != null) session.PlaybackInfoChanged -= onPlayback;
                if (onTimeline != null) session.TimelinePropertiesChanged -= onTimeline;
            }
            catch { /* session fermée */ }
        }
        session = next;
        if (session == null) { output.Log("info", "Session Spotify absente."); return; }
        onProperties = (_, _) => Schedule();
        onPlayback = (_, _) => Schedule();
        onTimeline = (_, _) => Schedule();
        session.MediaPropertiesChanged += onProperties;
        session.PlaybackInfoChanged += onPlayback;
        session.TimelinePropertiesChanged += onTimeline;
        output.Log("info", "Session Spotify trouvée : " + session.SourceAppUserModelId);
    }

    private async Task RefreshAsync()
    {
        // Waits without a timeout, so a hung read blocks every later refresh and command.
        await gate.WaitAsync();
        try
        {
            Attach(FindSpotify());
            var state = session == null ? Absent() : await ReadAsync(session);
            Publish(state);
        }
        catch (Exception error)
        {
            output.Log("warn", "Lecture GSMTC : " + error.Message);
            // Dropping the session on any error makes the next refresh search for a session and
            // attach it again.
            Attach(null);
            Publish(Absent());
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<JsonObject> ReadAsync(GlobalSystemMediaTransportControlsSession current)
    {
        var properties = await current.TryGetMediaPropertiesAsync();
        var playback = current.GetPlaybackInfo();
        var timeline = current.GetTimelineProperties();
        var controls = playback.Controls;
        string title = properties?.Title?.Trim() ?? "";
        string artist = properties?.Artist?.Trim() ?? "";
        string album = properties?.AlbumTitle?.Trim() ?? "";
        // A zero or negative span sets hasTimeline to false and reports duration and position as
        // 0.
        double duration = (timeline.EndTime - timeline.StartTime).TotalMilliseconds;
        bool hasTimeline = duration > 0;
        // LastUpdatedTime peut être factice (non défini) : repli sur le présent.
        long anchor = timeline.LastUpdatedTime.Year >= 2000
            ? timeline.LastUpdatedTime.ToUnixTimeMilliseconds()
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string key = title + "\u0001" + artist + "\u0001" + album;
        if (key != artKey)
        {
            artKey = key;
            art = "";
            artTries = 0;
        }
        // On retente la pochette tant qu'elle manque : elle peut arriver en
        // deuxième lecture. Bornée pour ne pas marteler Windows le pire cas.
        if (art == "" && artTries < MaxArtTries && properties?.Thumbnail != null && title != "")
        {
            // Counted before the read, so empty, oversized or failed reads all use up one of the
            // MaxArtTries attempts.
            artTries++;
            // A read that returns an empty string leaves art empty, so a later refresh retries
            // while tries remain.
            art = await ReadArtAsync(properties.Thumbnail);
        }
        return new JsonObject
        {
            ["present"] = true,
            ["appId"] = current.SourceAppUserModelId,
            ["title"] = title,
            ["artist"] = artist,
            ["album"] = album,
            ["albumArtist"] = properties?.AlbumArtist?.Trim() ?? "",
            ["status"] = Status(playback.PlaybackStatus),
            ["hasTimeline"] = hasTimeline,
            ["durationMs"] = hasTimeline ? Math.Round(duration) : 0d,
            ["positionMs"] = hasTimeline ? Math.Round(Math.Max(0, (timeline.Position - timeline.StartTime).TotalMilliseconds)) : 0d,
            ["positionAt"] = anchor,
            ["canPlay"] = controls.IsPlayEnabled,
            ["canPause"] = controls.IsPauseEnabled,
            ["canNext"] = controls.IsNextEnabled,
            ["canPrevious"] = controls.IsPreviousEnabled,
            ["canSeek"] = controls.IsPlaybackPositionEnabled,
            ["art"] = art,
        };
    }

    /// <summary>
    /// Estimates where playback should be from the last emitted state. Example: 10,000 ms sent at
    /// anchor T while playing, and a new anchor of T+3000, give an expected position of 13,000. A
    /// measured 13,200 is not a seek; a measured 60,000 is. While paused, the expected position
    /// stays at sentPosition.
    /// </summary>
    private void Publish(JsonObject state)
    {
        var comparable = (JsonObject)state.DeepClone();
        comparable.Remove("positionMs");
        comparable.Remove("positionAt");
        string signature = comparable.ToJsonString();
        bool playing = state["status"]?.GetValue<string>() == "playing";
        double position = state["positionMs"]?.GetValue<double>() ?? 0d;
        long anchor = state["positionAt"]?.GetValue<long>() ?? 0L;
        double expected = sentPosition + (sentPlaying ? Math.Max(0, anchor - sentPositionAt) : 0);
        // Un écart de plus de 2,5 s entre la position mesurée et l'estimation
        // est un seek (positions discrètes de GSMTC) : à signaler même si rien
        // d'autre n'a changé.
        bool seeked = state["hasTimeline"]?.GetValue<bool>() == true && Math.Abs(position - expected) > 2500;
        // last is updated even when nothing is emitted, so snapshots carry the fresh position.
        last = state;
        if (signature == this.signature && !seeked) return;
        this.signature = signature;
        // The estimate is re-based only when an event is actually sent.
        sentPosition = position;
        sentPositionAt = anchor;
        sentPlaying = playing;
        // Horodatage de l'envoi.
        var message = (JsonObject)state.DeepClone();
        // "at" is added only to the copy, so it never enters last or the signature.
        message["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        output.Event("media", message);
    }

    // Miniature lue en data URI (flux peu volumineux).
    private async Task<string> ReadArtAsync(IRandomAccessStreamReference reference)
    {
        try
        {
            using var stream = await reference.OpenReadAsync();
            // Checking the size before loading avoids reading oversized thumbnails into memory.
            if (stream.Size == 0 || stream.Size > MaxArtBytes) return "";
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            // The load may return fewer bytes than the stream size, so the array is sized by the
            // count actually loaded.
            uint loaded = await reader.LoadAsync((uint)stream.Size);
            var bytes = new byte[(int)loaded];
            reader.ReadBytes(bytes);
            // Falls back to JPEG when the stream reports no content type.
            string mime = string.IsNullOrWhiteSpace(stream.ContentType) ? "image/jpeg" : stream.ContentType;
            return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }
        catch (Exception error)
        {
            output.Log("warn", "Pochette illisible : " + error.Message);
            return "";
        }
    }

    /// <summary>
    /// Any status not listed, including Closed, maps to "closed".
    /// </summary>
    private static string Status(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) => status switch
    {
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => "playing",
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => "paused",
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => "stopped",
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing => "changing",
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Opened => "opened",
        _ => "closed",
    };

    /// <summary>
    /// Uses the same keys as ReadAsync, so consumers always see the same shape. hasTimeline is
    /// false here, so Publish never reports a seek for an absent session.
    /// </summary>
    private static JsonObject Absent() => new()
    {
        ["present"] = false,
        ["appId"] = "",
        ["title"] = "",
        ["artist"] = "",
        ["album"] = "",
        ["albumArtist"] = "",
        ["status"] = "closed",
        ["hasTimeline"] = false,
        ["durationMs"] = 0d,
        ["positionMs"] = 0d,
        ["positionAt"] = 0L,
        ["canPlay"] = false,
        ["canPause"] = false,
        ["canNext"] = false,
        ["canPrevious"] = false,
        ["canSeek"] = false,
        ["art"] = "",
    };
}
