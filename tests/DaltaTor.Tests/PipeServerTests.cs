/*
 * Drives the monitor through the real named pipe, first with a server built directly and then with
 * the tray's own, which stops answering once its thread exits.
 */
using DaltaTor.ClientApp;
using DaltaTor.Tray;
using Xunit;

namespace DaltaTor.Tests;

public class PipeServerTests
{
    [Fact]
    public void ClientTalksToTheMonitorThroughTheServer()
    {
        using var monitor = new WatchDogMonitor();
        using var server = new WatchDogPipeServer(monitor);
        var client = new WatchDogClient("piped");

        Assert.True(client.Register("Piped").Success);
        Assert.Equal("執行中", monitor.GetSnapshots().Single().Status);
        // A second client for the same id fails. The id is registered, so the launch token is what
        // fails to match.
        Assert.False(new WatchDogClient("piped").Heartbeat().Success);
        Assert.True(client.Heartbeat().Success);
        Assert.True(client.ShutdownIntent("bye").Success);
        Assert.False(monitor.GetSnapshots().Single().Enabled);
        Assert.True(client.Unregister().Success);
        Assert.Empty(monitor.GetSnapshots());
    }

    [Fact]
    public void TrayServesClientsUntilItExits()
    {
        var tray = new TrayApplicationContext();
        Assert.True(new WatchDogClient("tray").Register("Tray").Success);

        tray.ExitThread();

        // No server answers after exit, so the client returns a failed ack.
        Assert.False(new WatchDogClient("tray").Register("Tray").Success);
    }
}
