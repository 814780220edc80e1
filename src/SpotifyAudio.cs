/*
 * Polls Windows Core Audio once a second from a background task, collecting every non-expired
 * render session on active endpoints whose owning process is named Spotify, and swaps the new list
 * in under a lock. Set writes a level straight to every collected session, while FadeAsync ramps
 * each session from its own current level to a target and cancels any fade already running. The
 * last requested level is kept so sessions found later get it when no fade is running. State
 * changes go through Announce, which emits an "audio" event only when the snapshot actually
 * differs from the last one sent.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Calvanix.MediaBridge;

/// <summary>
/// Volume de l'application Spotify desktop, vu de Windows.
///
/// Calvanix ne touche pas à un volume interne à Spotify : celui-là est inaccessible depuis
/// l'extérieur. On écrit le volume applicatif de Windows pour le processus qui chante réellement.
/// Spotify utilise Spotify.exe comme processus racine, puis crée des processus enfants pour
/// le cache, GPU ou helper audio. Nous agissons donc sur toutes les sessions audio actives
/// dont le processus s'appelle Spotify.
/// </summary>
internal sealed class SpotifyAudio(Output output)
{
    // consigne pour les sessions arrivées en cours de route
    private double? desired;
    /// <summary>
    /// Source of the running fade, or null when none runs; FadeAsync compares by reference so only
    /// the fade that still owns it clears it.
    /// </summary>
    private CancellationTokenSource? fade;
    private readonly object sync = new();

    /// <summary>
    /// Process id mapped to whether its name matched and the tick of that check; entries are reused
    /// for 30 seconds and touched only from the polling loop.
    /// </summary>
    private readonly Dictionary<uint, (bool Spotify, long At)> processes = [];
    private List<Entry> sessions = [];
    /// <summary>
    /// Session keys seen on the previous poll, used to log new arrivals and the disappearance of
    /// the last session.
    /// </summary>
    private HashSet<string> known = [];
    /// <summary>
    /// Serialized form of the last announced snapshot, compared in Announce to suppress repeated
    /// events.
    /// </summary>
    private string signature = "";
    private string lastError = "";

    /// <summary>
    /// Polls once immediately, then every PollMs; cancellation during the delay ends the loop.
    /// </summary>
    public void Start(CancellationToken token) => Task.Run(async () =>
    {
        while (!token.IsCancellationRequested)
        {
            Poll();
            try { await Task.Delay(PollMs, token); } catch (OperationCanceledException) { break; }
        }
    }, token);

    public JsonObject Snapshot()
    {
        lock (sync) return SnapshotLocked();
    }

    public uint[] ProcessIds()
    {
        // Distinct because one process can own sessions on several endpoints.
        lock (sync) return [.. sessions.Select(entry => entry.ProcessId).Distinct()];
    }

    public JsonObject Set(double percent)
    {
        var level = Level(percent);
        lock (sync)
        {
            // Cancelling under the lock makes a running FadeAsync see the request at its next step
            // and stop writing.
            fade?.Cancel();
            fade = null;
            desired = level;
            foreach (var entry in sessions) Apply(entry, level);
            Announce();
            return SnapshotLocked();
        }
    }

    public async Task<JsonObject> FadeAsync(double percent, int durationMs)
    {
        var target = Level(percent);
        // A duration of 0 skips the loop entirely and goes straight to the final exact write.
        var duration = Math.Clamp(durationMs, 0, 30000);

        CancellationTokenSource mine;
        Dictionary<string, float> start;

        lock (sync)
        {
            // un seul fondu à la fois : le suivant reprend l'ancien là où il l'a laissé
            fade?.Cancel();
            mine = new CancellationTokenSource();
            fade = mine;
            desired = target;
            // Sessions whose level cannot be read start from the target, so the ramp leaves them
            // at the target throughout.
            start = sessions.ToDictionary(entry => entry.Key, entry => Read(entry) ?? (float)target);
        }

        // sigmoïde symétrique : le signal démarre et atterrit en douceur
        var clock = Stopwatch.StartNew();
        var cancelled = false;
        while (duration > 0 && clock.ElapsedMilliseconds < duration)
        {
            var progress = (double)clock.ElapsedMilliseconds / duration;
            // Smoothstep curve, e.g. progress 0.25 gives 0.0625 × 2.5 = 0.15625 and progress 0.5
            // gives 0.5.
            var eased = progress * progress * (3 - 2 * progress);

            lock (sync)
            {
                // Checked inside the lock so a Set or newer fade that cancelled us under the same
                // lock stops any further write from this loop.
                if (mine.IsCancellationRequested) { cancelled = true; break; }
                foreach (var entry in sessions)
                {
                    // Sessions that appeared after the fade began have no start entry and are
                    // written at the target.
                    var from = start.TryGetValue(entry.Key, out var original) ? original : target;
                    Apply(entry, from + (target - from) * eased);
                }
            }

            try { await Task.Delay(FadeStepMs, mine.Token); }
            catch (OperationCanceledException) { cancelled = true; break; }
        }

        lock (sync)
        {
            // la cible strictement atteinte, à l'écart de toute dérive du calcul
            if (!cancelled && !mine.IsCancellationRequested)
                foreach (var entry in sessions) Apply(entry, target);

            // A newer fade may already have replaced this one; only the owner resets the field.
            if (ReferenceEquals(fade, mine)) fade = null;
            Announce();

            var snapshot = SnapshotLocked();
            snapshot["cancelled"] = cancelled;
            return snapshot;
        }
    }

    private static double Level(double percent)
    {
        // NaN is tested explicitly because every comparison with NaN is false; 50 becomes 0.5.
        if (double.IsNaN(percent) || percent < 0 || percent > 100)
            throw new ArgumentException("Le volume doit être compris entre 0 et 100.");
        return percent / 100;
    }

    private void Poll()
    {
        var found = new List<Entry>();
        IMMDeviceEnumerator? enumerator = null;
        IMMDeviceCollection? endpoints = null;

        try
        {
            enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
            Check(enumerator.EnumAudioEndpoints(CoreAudio.eRender,
                CoreAudio.DEVICE_STATE_ACTIVE, out endpoints), "EnumAudioEndpoints");
            Check(endpoints.GetCount(out var total), "GetCount");

            for (var i = 0; i < total; i++)
            {
                // An endpoint that cannot be fetched is skipped rather than failing the whole
                // poll.
                if (endpoints.Item(i, out var device) != 0) continue;
                try { CollectSessions(device, found); }
                finally { CoreAudio.Release(device); }
            }
            // Clearing lastError after a good poll lets the same error be logged again if it
            // recurs later.
            lastError = "";
        }
        catch (Exception error)
        {
            // Logs each distinct error message once while it keeps repeating.
            if (error.Message != lastError) output.Log("warn", $"Core Audio : {error.Message}");
            lastError = error.Message;
        }
        finally
        {
            CoreAudio.Release(endpoints);
            CoreAudio.Release(enumerator);
        }

        lock (sync)
        {
            var previous = sessions;
            // If enumeration threw partway, found holds only what was gathered before the failure,
            // and that becomes the session list.
            sessions = found;

            var current = found.Select(entry => entry.Key).ToHashSet();
            foreach (var added in found.Where(entry => !known.Contains(entry.Key)))
            {
                output.Log("info", $"Session audio Spotify détectée (processus {added.ProcessId}).");
                // During a fade the fade loop writes the new session itself, so the stored level
                // is applied only when no fade runs.
                if (desired is { } level && fade is null) Apply(added, level);
            }
            if (known.Count > 0 && current.Count == 0)
                output.Log("info", "Plus aucune session audio Spotify.");
            known = current;

            // The previous COM references are released only after the swap and under the lock, so
            // no Set or fade step can still be using them.
            foreach (var entry in previous) CoreAudio.Release(entry.Control);
            Announce();
        }
    }

    private void CollectSessions(IMMDevice device, List<Entry> found)
    {
        var guid = CoreAudio.SessionManager2Id;
        if (device.Activate(ref guid, CoreAudio.CLSCTX_ALL, nint.Zero, out var raw) != 0) return;
        var manager = (IAudioSessionManager2)raw;
        IAudioSessionEnumerator? enumerator = null;

        try
        {
            if (manager.GetSessionEnumerator(out enumerator) != 0) return;
            if (enumerator.GetCount(out var total) != 0) return;

            for (var i = 0; i < total; i++)
            {
                if (enumerator.GetSession(i, out var control) != 0) continue;
                var kept = false;
                try
                {
                    // les sessions expirées sont ignorées
                    if (control.GetState(out var state) == 0 && state == CoreAudio.AudioSessionStateExpired)
                        continue;

                    control.GetProcessId(out var processId);
                    if (processId == 0 || !IsSpotify(processId)) continue;
                    if (control.GetSessionInstanceIdentifier(out var identifier) != 0 || string.IsNullOrEmpty(identifier))
                        continue;

                    found.Add(new(identifier, processId, control, (ISimpleAudioVolume)control));
                    kept = true;
                }
                catch { /* instance transitoire */ }
                finally
                {
                    // Ownership of control passes to the new Entry only when it was added; every
                    // other path releases it here.
                    if (!kept) CoreAudio.Release(control);
                }
            }
        }
        finally
        {
            CoreAudio.Release(enumerator);
            CoreAudio.Release(manager);
        }
    }

    private bool IsSpotify(uint processId)
    {
        var now = Environment.TickCount64;
        if (processes.TryGetValue(processId, out var cached) && now - cached.At < 30000) return cached.Spotify;

        var spotify = false;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            spotify = process.ProcessName.Equals("Spotify", StringComparison.OrdinalIgnoreCase);
        }
        catch { /* terminé ou protégé */ }

        // A process that exited or could not be opened is cached as not Spotify.
        processes[processId] = (spotify, now);
        // Pruning starts past 256 entries and removes only entries older than 30 seconds, so the
        // cache can stay above 256 while all are fresh.
        if (processes.Count > 256)
            foreach (var stale in processes.Where(item => now - item.Value.At > 30000).Select(item => item.Key).ToList())
                processes.Remove(stale);

        return spotify;
    }

    private void Apply(Entry entry, double level)
    {
        // The level is clamped to 0..1 before the write, and the fixed context GUID is passed with
        // every write.
        try { entry.Volume.SetMasterVolume((float)Math.Clamp(level, 0, 1), ref calvanixContext); }
        catch { /* session disparue entre-temps */ }
    }

    private static float? Read(Entry entry)
    {
        try { return entry.Volume.GetMasterVolume(out var level) == 0 ? level : null; }
        catch { return null; }
    }

    private static bool Muted(Entry entry)
    {
        try { return entry.Volume.GetMute(out var muted) == 0 && muted; }
        catch { return false; }
    }

    private JsonObject SnapshotLocked()
    {
        // The volume field reports the highest readable session level as a rounded percentage, or
        // -1 when none can be read.
        var levels = sessions.Select(Read).Where(level => level.HasValue).Select(level => level!.Value).ToList();
        return new JsonObject
        {
            ["present"] = sessions.Count > 0,
            ["sessions"] = sessions.Count,
            ["volume"] = levels.Count > 0 ? Math.Round(levels.Max() * 100) : -1,
            ["muted"] = sessions.Count > 0 && sessions.All(Muted),
            ["desired"] = desired is { } level ? Math.Round(level * 100) : -1,
            ["fading"] = fade is not null,
        };
    }

    private void Announce()
    {
        var snapshot = SnapshotLocked();
        var serialized = snapshot.ToJsonString();
        if (serialized == signature) return;
        signature = serialized;
        output.Event("audio", snapshot);
    }

    private static void Check(int result, string call)
    {
        // Non-zero results are reported as an eight-digit hexadecimal code.
        if (result != 0) throw new InvalidOperationException($"{call} a échoué (0x{result:X8}).");
    }

    private sealed record Entry(string Key, uint ProcessId, IAudioSessionControl2 Control, ISimpleAudioVolume Volume);

    // contexte d'événement fixe passé à chaque écriture de volume par Calvanix
    private static Guid calvanixContext = new("6C1E0C55-4A1B-4C93-9D3E-0C7A5B1F2E31");

    private const int PollMs = 1000, FadeStepMs = 20;
}
