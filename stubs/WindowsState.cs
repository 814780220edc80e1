// Stand-in for Windows (net10.0 only): what Windows knows of the open players and audio
// sessions, read from the JSON file named by MEDIABRIDGE_WINDOWS (unset: nothing is open).
using System.Text.Json;

namespace Calvanix.MediaBridge;

internal sealed record WindowsState(List<MediaItem>? Media, List<AudioItem>? Audio)
{
    private static string? Location => Environment.GetEnvironmentVariable("MEDIABRIDGE_WINDOWS");

    /// <summary>A path given relative to the state file.</summary>
    public static string Beside(string relative) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Location!))!, relative);

    /// <summary>
    /// The file again when its write time differs from stamp, else null. Only the first read may
    /// throw; a file caught half written later is read at the next call.
    /// </summary>
    public static WindowsState? Changed(ref DateTime stamp)
    {
        var path = Location;
        if (string.IsNullOrEmpty(path)) return null;
        var written = File.GetLastWriteTimeUtc(path);
        if (written == stamp) return null;
        try
        {
            var state = JsonSerializer.Deserialize<WindowsState>(File.ReadAllText(path), JsonSerializerOptions.Web);
            stamp = written;
            return state;
        }
        catch (Exception) when (stamp != default) { return null; }
    }
}

internal sealed record MediaItem(string AppId, string Status, int Track, double PositionMs, List<TrackItem>? Tracks);

internal sealed record TrackItem(string? Title, string? Artist, string? Album, string? AlbumArtist, double DurationMs, string? Art);

internal sealed record AudioItem(string Id, uint ProcessId, float Volume, bool Muted, bool Expired);
