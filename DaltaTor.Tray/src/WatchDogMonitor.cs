/*
 * Keeps one record per registered client program, keyed by app id. The pipe server's thread feeds
 * it through Register, Heartbeat, ShutdownIntent and Unregister, and the UI calls Tick and
 * GetSnapshots. Register has to come first, and every later request must carry the same launch
 * token. Tick restarts an ended process that is still enabled, and it kills an enabled one whose
 * last heartbeat is more than 10 s old, so that a later Tick restarts it. Each change is also
 * appended to a log file under the same lock.
 */
using System.Diagnostics;
using DaltaTor.ClientApp;

namespace DaltaTor.Tray;

/// <summary>
/// One row of the window's grid, copied under the monitor's lock.
/// </summary>
internal sealed record WatchDogTargetSnapshot(string Id, bool Enabled, string Status, string DisplayName, int ProcessId, int RestartCount, DateTime LastHeartbeatLocal, string ExecutablePath, string LastMessage);

internal sealed class WatchDogMonitor : IDisposable
{
    /// <summary>
    /// The comparison in Tick is strict. A target whose last beat was 10.5 s ago is killed, and one
    /// at exactly 10 s is not.
    /// </summary>
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(10);
    // The pipe server's thread and the UI thread both call in, so one lock guards all state.
    private readonly object _sync = new();
    /// <summary>
    /// Ids are matched case-insensitively, so "stopped" and "STOPPED" name the same target.
    /// </summary>
    private readonly Dictionary<string, Target> _targets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The path resolves under the user's local application data folder, in a DaltaTor subfolder.
    /// </summary>
    public string LogPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltaTor", "WatchDog.log");

    /// <summary>
    /// Failures come back as an unsuccessful ack rather than an exception. An empty id fails before
    /// any process lookup, and a PID that is not running fails too.
    /// </summary>
    public WatchDogAck Register(WatchDogRegistration registration)
    {
        if (string.IsNullOrWhiteSpace(registration.AppId)) return new WatchDogAck(false, "AppId is empty.");
        Process process;
        try
        {
            process = Process.GetProcessById(registration.ProcessId);
        }
        catch (ArgumentException)
        {
            return new WatchDogAck(false, $"Process {registration.ProcessId} is not running.");
        }

        lock (_sync)
        {
            // A restarted program registers again under its id and keeps its RestartCount.
            if (_targets.TryGetValue(registration.AppId, out var target)) target.Process.Dispose();
            else _targets[registration.AppId] = target = new Target { Id = registration.AppId };
            // An empty or blank display name falls back to the id, so "app" with "" shows as
            // "app".
            target.DisplayName = string.IsNullOrWhiteSpace(registration.DisplayName) ? registration.AppId : registration.DisplayName;
            target.ExecutablePath = registration.ExecutablePath;
            target.Process = process;
            // From here on WithTarget compares requests against this token, so a re-registration
            // makes the previous instance's token useless.
            target.LaunchToken = registration.LaunchToken;
            // Registering again re-enables a target even after an earlier shutdown intent disabled
            // it.
            target.Enabled = true;
            target.Status = "執行中";
            target.LastHeartbeatUtc = DateTime.UtcNow;
            target.LastMessage = "已註冊";
            WriteLog($"Registered {target.Id} (PID {process.Id}, {target.ExecutablePath}).");
        }

        return new WatchDogAck(true);
    }

    /// <summary>
    /// Only the time and status change, so a beat after a shutdown intent leaves the target
    /// disabled.
    /// </summary>
    public WatchDogAck Heartbeat(WatchDogHeartbeat heartbeat) => WithTarget(heartbeat.AppId, heartbeat.LaunchToken, target =>
    {
        target.LastHeartbeatUtc = DateTime.UtcNow;
        target.Status = "執行中";
    });

    /// <summary>
    /// Clearing Enabled makes Tick skip the heartbeat timeout, and it marks the target stopped
    /// instead of restarting it once its process ends.
    /// </summary>
    public WatchDogAck ShutdownIntent(WatchDogShutdownIntent intent) => WithTarget(intent.AppId, intent.LaunchToken, target =>
    {
        target.Enabled = false;
        target.Status = "關閉中";
        target.LastMessage = intent.Reason;
        WriteLog($"Shutdown intent from {target.Id}: {intent.Reason}");
    });

    /// <summary>
    /// Removing from the dictionary is safe here because WithTarget runs the action inside the
    /// lock. The process handle is disposed, but the process is not killed.
    /// </summary>
    public WatchDogAck Unregister(WatchDogHeartbeat heartbeat) => WithTarget(heartbeat.AppId, heartbeat.LaunchToken, target =>
    {
        _targets.Remove(target.Id);
        target.Process.Dispose();
        WriteLog($"Unregistered {target.Id}.");
    });

    public void Tick()
    {
        lock (_sync)
        {
            foreach (var target in _targets.Values)
            {
                // A target whose restart failed keeps its exited process, so each later Tick tries
                // Restart again.
                if (target.Process.HasExited)
                {
                    // A disabled target stays listed with its RestartCount unchanged until it
                    // unregisters.
                    if (target.Enabled) Restart(target);
                    else target.Status = "已停止";
                }
                else if (target.Enabled && DateTime.UtcNow - target.LastHeartbeatUtc > HeartbeatTimeout)
                {
                    // The next tick sees the process ended and restarts it.
                    target.Process.Kill();
                    target.Status = "無回應";
                    target.LastMessage = "心跳逾時";
                    WriteLog($"Killed {target.Id} (PID {target.Process.Id}): no heartbeat for {HeartbeatTimeout.TotalSeconds} s.");
                }
            }
        }
    }

    /// <summary>
    /// Rows are copied under the lock and sorted by display name. ProcessId comes from whichever
    /// Process object is current after any restart.
    /// </summary>
    public IReadOnlyList<WatchDogTargetSnapshot> GetSnapshots()
    {
        lock (_sync)
        {
            return _targets.Values
                .Select(t => new WatchDogTargetSnapshot(t.Id, t.Enabled, t.Status, t.DisplayName, t.Process.Id, t.RestartCount, t.LastHeartbeatUtc.ToLocalTime(), t.ExecutablePath, t.LastMessage))
                .OrderBy(s => s.DisplayName)
                .ToList();
        }
    }

    /// <summary>
    /// Callers such as Register and Tick already hold _sync. Monitor locks are re-entrant, so
    /// taking it again here does not deadlock.
    /// </summary>
    public void WriteLog(string message)
    {
        // Logging must never throw into the watchdog; a failed write drops the line.
        try
        {
            lock (_sync)
            {
                EnsureLogFile();
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    public void EnsureLogFile()
    {
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // An existing log is left untouched; only a missing one is created empty.
            if (!File.Exists(LogPath)) File.WriteAllText(LogPath, string.Empty);
        }
    }

    public void ClearLog()
    {
        lock (_sync)
        {
            EnsureLogFile();
            // The file is truncated to zero length rather than deleted.
            File.WriteAllText(LogPath, string.Empty);
        }
    }

    /// <summary>
    /// Only the Process handles are released; the watched processes keep running.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            foreach (var target in _targets.Values) target.Process.Dispose();
            _targets.Clear();
        }
    }

    // A stale instance must not speak for the current one, so the launch token has to match.
    private WatchDogAck WithTarget(string appId, string launchToken, Action<Target> action)
    {
        lock (_sync)
        {
            if (!_targets.TryGetValue(appId, out var target)) return new WatchDogAck(false, $"{appId} is not registered.");
            if (target.LaunchToken != launchToken) return new WatchDogAck(false, $"LaunchToken does not match the one {appId} registered with.");
            // The action runs while the lock is held, so it can change _targets and the target's
            // fields without racing Tick.
            action(target);
            return new WatchDogAck(true);
        }
    }

    private void Restart(Target target)
    {
        try
        {
            // The executable is launched directly from its own folder with no arguments.
            var process = Process.Start(new ProcessStartInfo(target.ExecutablePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(target.ExecutablePath)
            })!;
            // The old handle is swapped out only after Start succeeds. On an exception it is kept,
            // so HasExited stays true and the next Tick retries.
            target.Process.Dispose();
            target.Process = process;
            // The count rises only on a successful start. Two crashes that each restart once leave
            // it at 2.
            target.RestartCount++;
            target.Status = "已重啟";
            target.LastMessage = "已重新啟動";
            // The heartbeat clock starts again so the new instance has time to register.
            target.LastHeartbeatUtc = DateTime.UtcNow;
            WriteLog($"Restarted {target.Id} (PID {process.Id}), restart {target.RestartCount}.");
        }
        catch (Exception ex)
        {
            target.Status = "重啟失敗";
            target.LastMessage = ex.Message;
            WriteLog($"Restart of {target.Id} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The fields are mutable and read or written only under _sync.
    /// </summary>
    private sealed class Target
    {
        public string Id = "";
        public string DisplayName = "";
        public string ExecutablePath = "";
        public string LaunchToken = "";
        public string Status = "";
        public string LastMessage = "";
        /// <summary>
        /// Register assigns this before the target becomes reachable through the dictionary.
        /// </summary>
        public Process Process = null!;
        public bool Enabled;
        public int RestartCount;
        public DateTime LastHeartbeatUtc;
    }
}
