/*
 * Checks that the bridge refuses a non-JSON line with a failed reply whose id is null, then keeps
 * reading: an unknown command gets an error, and a snapshot reports nothing present.
 */
namespace Calvanix.MediaBridge.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public void BadLinesAreRefusedAndTheBridgeReadsOn()
    {
        using var bridge = new Bridge(new { });

        bridge.Send("pas du JSON");
        var refused = bridge.WaitFor(line => (string?)line["type"] == "reply");
        Assert.Equal("""{"type":"reply","id":null,"ok":false,"error":"Ligne illisible : un objet JSON est attendu."}""", refused.ToJsonString());
        Assert.Equal("Commande inconnue : media.stop", (string?)bridge.Ask("""{"command":"media.stop"}""")["error"]);
        // Built with an empty object, the bridge should have nothing for a snapshot to report.
        Assert.False((bool)bridge.Data("""{"command":"media.snapshot"}""")["present"]!);
    }
}
