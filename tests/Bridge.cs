using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calvanix.MediaBridge.Tests;

/// <summary>
/// The bridge started as its host starts it, on a state file written for the stand-ins.
/// </summary>
internal sealed class Bridge : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    private readonly Process process;
    private readonly List<JsonObject> lines = [];
    private int ids;

    public Bridge(object state)
    {
        Write(state);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Calvanix.MediaBridge.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["MEDIABRIDGE_WINDOWS"] = Path.Combine(Folder, "windows.json");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, line) =>
        {
            if (line.Data == null) return;
            lock (lines) { lines.Add(JsonNode.Parse(line.Data)!.AsObject()); Monitor.PulseAll(lines); }
        };
        process.BeginOutputReadLine();
    }

    public int Count { get { lock (lines) return lines.Count; } }

    /// <summary>Replaces the state file whole, so the stand-ins never read it half written.</summary>
    public void Write(object state)
    {
        File.WriteAllText(Path.Combine(Folder, "next.json"), JsonSerializer.Serialize(state));
        File.Move(Path.Combine(Folder, "next.json"), Path.Combine(Folder, "windows.json"), overwrite: true);
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Sends a command with a fresh id and returns its reply.</summary>
    public JsonObject Ask(string command)
    {
        var id = Interlocked.Increment(ref ids);
        Send($$"""{"id":{{id}},{{command[1..]}}""");
        return WaitFor(line => (string?)line["type"] == "reply" && line["id"]?.ToJsonString() == $"{id}");
    }

    public JsonObject Data(string command)
    {
        var reply = Ask(command);
        Assert.True((bool)reply["ok"]!, reply.ToJsonString());
        return reply["data"]!.AsObject();
    }

    /// <summary>The first event of that name from line `from` on that matches.</summary>
    public JsonObject Event(string name, Func<JsonObject, bool> match, int from = 0) =>
        WaitFor(line => (string?)line["name"] == name && match(line["data"]!.AsObject()), from)["data"]!.AsObject();

    public JsonObject WaitFor(Func<JsonObject, bool> match, int from = 0)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        lock (lines)
            while (true)
            {
                if (lines.Skip(from).FirstOrDefault(match) is { } found) return found;
                var left = until - DateTime.UtcNow;
                Assert.True(left > TimeSpan.Zero, "Rien reçu de tel :\n" + string.Join("\n", lines.Select(line => line.ToJsonString())));
                Monitor.Wait(lines, left);
            }
    }

    /// <summary>Closes the input, as the host does when it ends the bridge.</summary>
    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000)) process.Kill();
        Directory.Delete(Folder, true);
        Assert.Equal(0, process.ExitCode);
    }
}

/// <summary>A running process named Spotify: a copy of sleep.</summary>
internal sealed class FakeSpotify : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    public readonly int Id;

    public FakeSpotify()
    {
        File.Copy("/bin/sleep", Path.Combine(folder, "Spotify"));
        Id = Process.Start(Path.Combine(folder, "Spotify"), "600").Id;
    }

    public void Dispose()
    {
        using var process = Process.GetProcessById(Id);
        process.Kill();
        process.WaitForExit();
        Directory.Delete(folder, true);
    }
}
