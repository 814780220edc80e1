using System.Text.Json.Nodes;

namespace Calvanix.MediaBridge;

/// <summary>
/// Lignes JSON vers l'hôte : réponses, événements et journal.
/// </summary>
internal sealed class Output(TextWriter writer)
{
    private readonly object sync = new();

    public void Reply(JsonNode? id, JsonObject data) =>
        Write(new() { ["type"] = "reply", ["id"] = id, ["ok"] = true, ["data"] = data });

    public void Fail(JsonNode? id, string error) =>
        Write(new() { ["type"] = "reply", ["id"] = id, ["ok"] = false, ["error"] = error });

    public void Event(string name, JsonObject data) =>
        Write(new() { ["type"] = "event", ["name"] = name, ["data"] = data });

    public void Log(string level, string message) =>
        Write(new() { ["type"] = "log", ["level"] = level, ["message"] = message });

    // Les boucles de sondage, les événements et les commandes écrivent en même temps :
    // chaque ligne part entière.
    private void Write(JsonObject message)
    {
        var line = message.ToJsonString();
        lock (sync)
        {
            writer.WriteLine(line);
            writer.Flush();
        }
    }
}
