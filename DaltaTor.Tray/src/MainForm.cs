/*
 * Shows a window listing the targets a WatchDogMonitor reports, in a read-only grid, with a count
 * label and buttons that open or clear the monitor's log. The grid reads a BindingList through a
 * BindingSource. RefreshTargets rebuilds that list from the monitor's snapshots and then reselects
 * the previously selected target by id. The form only records an exit request; it never reads
 * ExitRequested itself.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace DaltaTor.Tray;

internal sealed class MainForm : Form
{
    private readonly WatchDogMonitor _monitor;
    private readonly BindingSource _bindingSource = new();
    /// <summary>
    /// Emptied and refilled on every refresh, so rows always reflect the latest snapshots rather
    /// than updated objects.
    /// </summary>
    private readonly BindingList<WatchDogTargetSnapshot> _targets = new();
    private readonly DataGridView _grid = new();
    private readonly Label _status = new();
    private readonly Button _logButton = new();
    private readonly Button _clearLogButton = new();
    public bool ExitRequested { get; private set; }

    public MainForm(WatchDogMonitor monitor)
    {
        _monitor = monitor;
        Text = $"DaltaTor {Program.VersionText}";
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Dog.ico");
        // Without the file beside the executable, the form keeps its default icon.
        if (File.Exists(iconPath)) Icon = new Icon(iconPath);
        Width = 1080;
        Height = 600;
        StartPosition = FormStartPosition.CenterScreen;
        _status.AutoSize = true;
        _status.Left = 16;
        _status.Top = 16;
        ConfigureButton(_logButton, "打開紀錄", 16, OpenLog);
        ConfigureButton(_clearLogButton, "清除紀錄", 120, ClearLog);
        _grid.Left = 16;
        _grid.Top = 80;
        _grid.Width = 1030;
        _grid.Height = 465;
        _grid.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        // Only the eight columns added below appear, each bound by DataPropertyName; nameof keeps
        // those bindings in step if a snapshot property is renamed.
        _grid.AutoGenerateColumns = false;
        _grid.DataSource = _bindingSource;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.Enabled), HeaderText = "監控", Width = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.Status), HeaderText = "狀態", Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.DisplayName), HeaderText = "名稱", Width = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.ProcessId), HeaderText = "PID", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.RestartCount), HeaderText = "重啟", Width = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.LastHeartbeatLocal), HeaderText = "最後心跳", Width = 150 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.ExecutablePath), HeaderText = "程式路徑", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(WatchDogTargetSnapshot.LastMessage), HeaderText = "最後訊息", Width = 220 });
        Controls.Add(_status);
        Controls.Add(_logButton);
        Controls.Add(_clearLogButton);
        Controls.Add(_grid);
        _bindingSource.DataSource = _targets;
        RefreshTargets();
    }

    public void RequestExit() => ExitRequested = true;

    public void RefreshTargets()
    {
        // Read before Clear, because clearing the list drops the grid's current row.
        var selectedId = SelectedTargetId;
        _targets.Clear();
        foreach (var snapshot in _monitor.GetSnapshots()) _targets.Add(snapshot);
        _status.Text = $"監控 {_targets.Count} 個程式";
        // If the target with this id is still listed, it becomes current again, even if its
        // position changed; if it is gone, the grid keeps whatever row it defaults to.
        if (selectedId is not null) SelectTarget(selectedId);
    }

    private static void ConfigureButton(Button button, string text, int left, Action action)
    {
        button.Text = text;
        button.Width = 96;
        button.Left = left;
        button.Top = 44;
        button.Click += (_, _) => action();
    }

    /// <summary>
    /// Null when there is no current row or its bound item is not a snapshot.
    /// </summary>
    private string? SelectedTargetId => (_grid.CurrentRow?.DataBoundItem as WatchDogTargetSnapshot)?.Id;

    private void SelectTarget(string id)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // The comparison ignores case, so "ABC" matches a target with id "abc"; the first
            // match wins.
            if (row.DataBoundItem is WatchDogTargetSnapshot target && string.Equals(target.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                row.Selected = true;
                // Moving CurrentCell also moves CurrentRow, which SelectedTargetId reads on the
                // next refresh.
                _grid.CurrentCell = row.Cells[0];
                break;
            }
        }
    }

    private void OpenLog()
    {
        // The file is ensured first so the shell has something to open; UseShellExecute hands the
        // path to the program the system associates with it.
        _monitor.EnsureLogFile();
        Process.Start(new ProcessStartInfo { FileName = _monitor.LogPath, UseShellExecute = true });
    }

    private void ClearLog()
    {
        var result = MessageBox.Show(this, "確定要清除看門狗紀錄嗎？", "DaltaTor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        // No, or closing the dialog, leaves the log untouched.
        if (result != DialogResult.Yes) return;
        _monitor.ClearLog();
    }
}
