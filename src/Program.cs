using System.Text.Json;
using System.Text.Json.Nodes;
using Calvanix.MediaBridge;

// Processus enfant de l'hôte : commandes en lignes JSON sur l'entrée standard, réponses,
// événements et journal en lignes JSON sur la sortie standard.
var output = new Output(Console.Out);
var media = new SpotifyMedia(output);
var audio = new SpotifyAudio(output);
using var stop = new CancellationTokenSource();

audio.Start(stop.Token);
await media.StartAsync(stop.Token);

// Chaque commande part dès sa lecture : un audio.set doit pouvoir interrompre un fondu en cours.
while (await Console.In.ReadLineAsync() is { } line)
    _ = Task.Run(() => RunAsync(line));

stop.Cancel();
return 0;

async Task RunAsync(string line)
{
    JsonNode? id = null;
    try
    {
        JsonObject? command = null;
        try { command = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { }
        if (command == null) throw new InvalidOperationException("Ligne illisible : un objet JSON est attendu.");
        id = command["id"]?.DeepClone();

        var name = (string?)command["command"];
        JsonObject data = name switch
        {
            "media.snapshot" => await media.SnapshotAsync(),
            "media.control" => await media.ControlAsync(Text(command, "action"),
                (string?)command["action"] == "seek" ? Number(command, "positionMs") : 0),
            "audio.snapshot" => audio.Snapshot(),
            "audio.set" => audio.Set(Number(command, "percent")),
            "audio.fade" => await audio.FadeAsync(Number(command, "percent"), (int)Number(command, "durationMs")),
            "audio.processes" => new() { ["processIds"] = new JsonArray([.. audio.ProcessIds().Select(pid => (JsonNode)pid)]) },
            _ => throw new InvalidOperationException("Commande inconnue : " + name),
        };
        output.Reply(id, data);
    }
    catch (Exception error)
    {
        output.Fail(id, error.Message);
    }
}

static string Text(JsonObject command, string name) =>
    (string?)command[name] ?? throw new ArgumentException("Argument manquant : " + name);

static double Number(JsonObject command, string name) =>
    command[name]?.GetValue<double>() ?? throw new ArgumentException("Argument manquant : " + name);
