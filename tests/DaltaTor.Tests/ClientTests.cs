/*
 * Checks the JSON shape the codec writes, and checks that a client whose request gets no
 * successful reply reports failure instead of throwing.
 */
using DaltaTor.ClientApp;
using Xunit;

// The pipe tests share one pipe name, and the monitor tests start processes: none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaTor.Tests;

public class ClientTests
{
    [Fact]
    public void CodecWritesCamelCaseNumbersAndNoNullsAndReadsAnIntentBack()
    {
        // Enum values are written as numbers and property names in camelCase.
        Assert.Equal("{\"type\":2,\"payload\":\"p\"}", WatchDogPipeCodec.Serialize(new WatchDogMessage(WatchDogMessageType.ShutdownIntent, "p")));
        // A null Message is left out of the JSON entirely.
        Assert.Equal("{\"success\":true}", WatchDogPipeCodec.Serialize(new WatchDogAck(true)));
        var intent = new WatchDogShutdownIntent("app", 42, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), "token", "done");
        Assert.Equal(intent, WatchDogPipeCodec.Deserialize<WatchDogShutdownIntent>(WatchDogPipeCodec.Serialize(intent)));
    }

    [Fact]
    public void ClientWithNoTrayReturnsAFailedAck()
    {
        // This fails whether or not a tray is running, since nothing registered "nobody" or its
        // token.
        var ack = new WatchDogClient("nobody").Heartbeat();
        Assert.False(ack.Success);
        Assert.NotEmpty(ack.Message);
    }
}
