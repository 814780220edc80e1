using System.Text.Json.Nodes;

namespace Calvanix.MediaBridge.Tests;

public sealed class AudioTests : IDisposable
{
    private readonly FakeSpotify spotify = new();

    private static object Session(string id, int processId, double volume = 0.8, bool expired = false) =>
        new { id, processId, volume, muted = false, expired };

    private static object State(params object[] audio) => new { media = Array.Empty<object>(), audio };

    private static bool Sessions(JsonObject audio, int count) => (int)audio["sessions"]! == count;

    public void Dispose() => spotify.Dispose();

    [Fact]
    public void SnapshotCountsSpotifyOnly()
    {
        using var bridge = new Bridge(State(Session("spotify", spotify.Id), Session("autre", Environment.ProcessId, 1)));
        bridge.Event("audio", audio => Sessions(audio, 1));

        Assert.Equal("""{"present":true,"sessions":1,"volume":80,"muted":false,"desired":-1,"fading":false}""",
            bridge.Data("""{"command":"audio.snapshot"}""").ToJsonString());
    }

    [Fact]
    public void SetChangesEverySpotifySession()
    {
        using var bridge = new Bridge(State(Session("un", spotify.Id), Session("deux", spotify.Id, 0.5)));
        bridge.Event("audio", audio => Sessions(audio, 2));

        Assert.Equal(35, (double)bridge.Data("""{"command":"audio.set","percent":35}""")["volume"]!);
        Assert.Equal(35, (double)bridge.Data("""{"command":"audio.snapshot"}""")["volume"]!);
    }

    [Fact]
    public void FadeReachesItsTargetUnlessASetEndsIt()
    {
        using var bridge = new Bridge(State(Session("spotify", spotify.Id)));
        bridge.Event("audio", audio => Sessions(audio, 1));

        var done = bridge.Data("""{"command":"audio.fade","percent":20,"durationMs":300}""");
        Assert.Equal((20d, false), ((double)done["volume"]!, (bool)done["cancelled"]!));

        var mark = bridge.Count;
        bridge.Send("""{"id":"fondu","command":"audio.fade","percent":90,"durationMs":20000}""");
        bridge.Event("audio", audio => (bool)audio["fading"]!, mark);
        bridge.Data("""{"command":"audio.set","percent":50}""");
        var cancelled = bridge.WaitFor(line => line["id"]?.ToJsonString() == "\"fondu\"")["data"]!;
        Assert.Equal((50d, true), ((double)cancelled["volume"]!, (bool)cancelled["cancelled"]!));
    }

    [Fact]
    public void ProcessesAreSpotifys()
    {
        using var bridge = new Bridge(State(Session("spotify", spotify.Id), Session("autre", Environment.ProcessId)));
        bridge.Event("audio", audio => Sessions(audio, 1));

        Assert.Equal($"[{spotify.Id}]", bridge.Data("""{"command":"audio.processes"}""")["processIds"]!.ToJsonString());
    }

    [Fact]
    public void PercentIsChecked()
    {
        using var bridge = new Bridge(State());
        foreach (var percent in new[] { "-1", "101" })
            Assert.Equal("Le volume doit être compris entre 0 et 100.",
                (string?)bridge.Ask($$"""{"command":"audio.set","percent":{{percent}}}""")["error"]);
        Assert.Equal("Argument manquant : percent", (string?)bridge.Ask("""{"command":"audio.set"}""")["error"]);
    }

    [Fact]
    public void OtherSessionsAreLeftAlone()
    {
        using var bridge = new Bridge(State(Session("expiree", spotify.Id, expired: true), Session("zero", 0),
            Session("autre", Environment.ProcessId), Session("spotify", spotify.Id, 0.1)));
        bridge.Event("audio", audio => Sessions(audio, 1));

        Assert.Equal(10, (double)bridge.Data("""{"command":"audio.snapshot"}""")["volume"]!);
    }

    [Fact]
    public void LateSessionTakesTheSetVolume()
    {
        using var bridge = new Bridge(State());
        bridge.Data("""{"command":"audio.set","percent":40}""");

        bridge.Write(State(Session("spotify", spotify.Id)));
        bridge.Event("audio", audio => Sessions(audio, 1) && (double)audio["volume"]! == 40);
    }
}
