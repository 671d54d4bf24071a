/*
 * Runs the monitor against real "/bin/sleep 30" processes and real waits, so it needs that binary
 * and takes over ten seconds. It covers restart versus announced shutdown, the heartbeat kill,
 * registration checks, the log file and the grid's selection.
 */
using System.Diagnostics;
using System.Windows.Forms;
using DaltaTor.ClientApp;
using DaltaTor.Tray;
using Xunit;

namespace DaltaTor.Tests;

public class MonitorTests
{
    private static Process Register(WatchDogMonitor monitor, string id, string displayName)
    {
        var process = Process.Start("/bin/sleep", "30");
        // The token is always the id plus "-token", which later calls must repeat to pass
        // WithTarget.
        Assert.True(monitor.Register(new WatchDogRegistration(id, process.Id, DateTime.UtcNow, id + "-token", displayName, "/bin/sleep")).Success);
        return process;
    }

    private static WatchDogTargetSnapshot Snapshot(WatchDogMonitor monitor, string id) => monitor.GetSnapshots().Single(s => s.Id == id);

    [Fact]
    public void TickRestartsAnEndedProcessButNotOneThatAnnouncedItsShutdown()
    {
        using var monitor = new WatchDogMonitor();
        var crashed = Register(monitor, "crashed", "Crashed");
        var stopped = Register(monitor, "stopped", "Stopped");
        // The uppercase id still reaches "stopped" because the monitor's keys ignore case.
        Assert.True(monitor.ShutdownIntent(new WatchDogShutdownIntent("STOPPED", stopped.Id, DateTime.UtcNow, "stopped-token", "bye")).Success);
        crashed.Kill();
        stopped.Kill();
        // Waiting for exit makes sure HasExited is already true when Tick runs.
        crashed.WaitForExit();
        stopped.WaitForExit();

        monitor.Tick();

        var restarted = Snapshot(monitor, "crashed");
        Assert.Equal((1, "已重啟", true), (restarted.RestartCount, restarted.Status, restarted.Enabled));
        // A different PID shows that a new process was started rather than the old one kept.
        Assert.NotEqual(crashed.Id, restarted.ProcessId);
        var down = Snapshot(monitor, "stopped");
        Assert.Equal((0, "已停止", false, "bye"), (down.RestartCount, down.Status, down.Enabled, down.LastMessage));
    }

    [Fact]
    public void TickKillsATargetWithNoHeartbeatForOverTenSeconds()
    {
        using var monitor = new WatchDogMonitor();
        var silent = Register(monitor, "silent", "Silent");
        // 10.5 s is just past the 10 s timeout, which is compared strictly.
        Thread.Sleep(10500);

        monitor.Tick();

        // The sleep would run for 30 s, so exiting within 5 s shows Tick killed it.
        Assert.True(silent.WaitForExit(5000));
        Assert.Equal(("無回應", "心跳逾時"), (Snapshot(monitor, "silent").Status, Snapshot(monitor, "silent").LastMessage));
    }

    [Fact]
    public void RegisterNeedsAnAppIdAndOthersARegisteredOne()
    {
        using var monitor = new WatchDogMonitor();
        Assert.False(monitor.Register(new WatchDogRegistration("", Process.GetCurrentProcess().Id, DateTime.UtcNow, "t", "", "")).Success);
        Assert.False(monitor.Heartbeat(new WatchDogHeartbeat("ghost", 1, DateTime.UtcNow, "t")).Success);
        // The killed process stays listed because only Tick reacts to an exit.
        Register(monitor, "app", "").Kill();
        Assert.Equal("app", Snapshot(monitor, "app").DisplayName);
    }

    [Fact]
    public void ClearLogEmptiesTheLog()
    {
        using var monitor = new WatchDogMonitor();
        monitor.WriteLog("line");
        Assert.EndsWith(" line" + Environment.NewLine, File.ReadAllText(monitor.LogPath));

        monitor.ClearLog();

        Assert.Equal(0, new FileInfo(monitor.LogPath).Length);
    }

    [Fact]
    public void MainFormListsTargetsAndKeepsTheSelectionWhenTheOrderChanges()
    {
        using var monitor = new WatchDogMonitor();
        var pid = Process.GetCurrentProcess().Id;
        monitor.Register(new WatchDogRegistration("a", pid, DateTime.UtcNow, "t", "B", ""));
        monitor.Register(new WatchDogRegistration("b", pid, DateTime.UtcNow, "t", "C", ""));
        using var form = new MainForm(monitor);
        form.Show();
        var grid = form.Controls.OfType<DataGridView>().Single();
        Assert.Equal("監控 2 個程式", form.Controls.OfType<Label>().Single().Text);
        // Rows sort by display name B then C, so row 1 is id "b".
        grid.CurrentCell = grid.Rows[1].Cells[0];

        // "A" matches "a", whose display name becomes D, so the order turns to C, D and "b" must
        // follow to row 0.
        monitor.Register(new WatchDogRegistration("A", pid, DateTime.UtcNow, "t", "D", ""));
        form.RefreshTargets();

        Assert.Equal((0, "b"), (grid.CurrentRow.Index, ((WatchDogTargetSnapshot)grid.CurrentRow.DataBoundItem).Id));
    }
}
