namespace Calvanix.MediaBridge.Tests;

public sealed class MediaTests
{
    private static object Track(string title, double durationMs = 215000, string art = "") =>
        new { title, artist = title + " (artiste)", album = title + " (album)", albumArtist = "Ensemble", durationMs, art };

    private static object Session(string appId, string status, params object[] tracks) =>
        new { appId, status, track = 0, positionMs = 42000, tracks };

    private static object State(params object[] media) => new { media, audio = Array.Empty<object>() };

    private static readonly object Spotify = State(Session("Spotify.exe", "playing", Track("Un"), Track("Deux")));

    [Fact]
    public void SnapshotTellsTheTrack()
    {
        using var bridge = new Bridge(State(Session("Spotify.exe", "playing", Track("Un", art: "cover.png"))));
        byte[] cover = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        File.WriteAllBytes(Path.Combine(bridge.Folder, "cover.png"), cover);

        var media = bridge.Data("""{"command":"media.snapshot"}""");
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(cover), (string?)media["art"]);

        Assert.Equal("""
            {"present":true,"appId":"Spotify.exe","title":"Un","artist":"Un (artiste)","album":"Un (album)","albumArtist":"Ensemble","status":"playing","hasTimeline":true,"durationMs":215000,"positionMs":42000,"canPlay":false,"canPause":true,"canNext":false,"canPrevious":false,"canSeek":true}
            """, Without(media, "positionAt", "art"));
    }

    [Fact]
    public void ControlsChangeThePlayer()
    {
        using var bridge = new Bridge(Spotify);
        string Snapshot(string key) => bridge.Data("""{"command":"media.snapshot"}""")[key]!.ToJsonString();
        bool Control(string action, int positionMs = 0) =>
            (bool)bridge.Data($$"""{"command":"media.control","action":"{{action}}","positionMs":{{positionMs}}}""")["done"]!;

        Assert.True(Control("pause"));
        Assert.Equal("\"paused\"", Snapshot("status"));
        Assert.True(Control("play"));
        Assert.Equal("\"playing\"", Snapshot("status"));
        Assert.True(Control("next"));
        Assert.Equal("\"Deux\"", Snapshot("title"));
        Assert.True(Control("seek", 100000));
        Assert.Equal("100000", Snapshot("positionMs"));
        // the last track has no next one
        Assert.False(Control("next"));
        Assert.Equal("\"Deux\"", Snapshot("title"));
    }

    [Fact]
    public void ChangesAndSeeksAreAnnounced()
    {
        using var bridge = new Bridge(Spotify);
        bridge.Event("media", media => (bool)media["present"]!);

        var mark = bridge.Count;
        bridge.Data("""{"command":"media.control","action":"pause"}""");
        bridge.Event("media", media => (string?)media["status"] == "paused", mark);

        mark = bridge.Count;
        bridge.Data("""{"command":"media.control","action":"seek","positionMs":120000}""");
        bridge.Event("media", media => (double)media["positionMs"]! == 120000, mark);
    }

    [Fact]
    public void SpotifyIsTheSessionWatched()
    {
        var other = Session("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "playing", Track("Autre"));
        using var bridge = new Bridge(State(other, Session("Spotify.exe", "paused", Track("En pause")),
            Session("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "playing", Track("En lecture"))));

        Assert.Equal("En lecture", (string?)bridge.Data("""{"command":"media.snapshot"}""")["title"]);
        Assert.Equal("Action inconnue : rewind", (string?)bridge.Ask("""{"command":"media.control","action":"rewind"}""")["error"]);

        bridge.Write(State(other));
        bridge.Event("media", media => !(bool)media["present"]!);
        Assert.Equal("""
            {"present":false,"appId":"","title":"","artist":"","album":"","albumArtist":"","status":"closed","hasTimeline":false,"durationMs":0,"positionMs":0,"positionAt":0,"canPlay":false,"canPause":false,"canNext":false,"canPrevious":false,"canSeek":false,"art":""}
            """, bridge.Data("""{"command":"media.snapshot"}""").ToJsonString());
        Assert.Equal("Spotify n'est pas ouvert sur ce PC.", (string?)bridge.Ask("""{"command":"media.control","action":"play"}""")["error"]);
    }

    private static string Without(System.Text.Json.Nodes.JsonObject media, params string[] keys)
    {
        foreach (var key in keys) media.Remove(key);
        return media.ToJsonString();
    }
}
