/*
 * Runs one tray app per session. A second launch sees the named mutex already exists and exits
 * before any UI. Otherwise the message loop runs a context that owns the tray icon, a main form
 * that only hides on close, a pipe server and a monitor. A two-second WinForms timer ticks the
 * monitor on the UI thread and refreshes the form only while it is visible. Startup also writes a
 * shortcut in the user's Startup folder through WScript.Shell.
 */
namespace DaltaTor.Tray;

internal static class Program
{
    internal const string VersionText = "v1.0.1";

    /// <summary>
    /// Kept in a static field so the owned mutex stays alive for the whole message loop.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    private static void Main()
    {
        _singleInstanceMutex = new Mutex(initiallyOwned: true, @"Local\DaltaTor.Tray", out var createdNew);
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            return;
        }

        ApplicationConfiguration.Initialize();

        try
        {
            Application.Run(new TrayApplicationContext());
        }
        finally
        {
            // Releasing is valid because this same thread took ownership at creation and still
            // holds it.
            _singleInstanceMutex.ReleaseMutex();
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }
    }
}

internal sealed class TrayApplicationContext : ApplicationContext
{
    private const string StartupShortcutName = "DaltaTor Tray.lnk";
    private readonly NotifyIcon _notifyIcon;
    private readonly MainForm _mainForm;
    private readonly WatchDogPipeServer _pipeServer;
    private readonly WatchDogMonitor _monitor = new();
    private readonly System.Windows.Forms.Timer _monitorTimer = new();

    public TrayApplicationContext()
    {
        EnsureStartupShortcut();
        _pipeServer = new WatchDogPipeServer(_monitor);
        _monitor.WriteLog("TrayApplicationContext started.");
        _mainForm = new MainForm(_monitor);
        // Unless RequestExit has set ExitRequested, closing cancels and hides, so the tray menu
        // can show the same form again.
        _mainForm.FormClosing += (_, e) =>
        {
            if (_mainForm.ExitRequested)
            {
                return;
            }

            e.Cancel = true;
            _mainForm.Hide();
        };

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("開啟管理介面", null, (_, _) => ShowMainForm());
        contextMenu.Items.Add("離開", null, (_, _) => ExitApp());

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Dog.ico");
        _notifyIcon = new NotifyIcon
        {
            Text = $"DaltaTor {Program.VersionText}",
            Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application,
            Visible = true,
            ContextMenuStrip = contextMenu
        };
        _notifyIcon.DoubleClick += (_, _) => ShowMainForm();

        _monitorTimer.Interval = 2000;
        _monitorTimer.Tick += (_, _) =>
        {
            _monitor.Tick();
            if (_mainForm.Visible)
            {
                _mainForm.RefreshTargets();
            }
        };
        _monitorTimer.Start();

        // One immediate tick, so state is current without waiting for the first 2000 ms interval.
        _monitor.Tick();
    }

    private static void EnsureStartupShortcut()
    {
        try
        {
            var exePath = Application.ExecutablePath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return;
            }

            var startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (string.IsNullOrWhiteSpace(startupDir))
            {
                return;
            }

            Directory.CreateDirectory(startupDir);
            var shortcutPath = Path.Combine(startupDir, StartupShortcutName);
            CreateOrUpdateShortcut(shortcutPath, exePath);
        }
        catch
        {
            // Startup shortcut is a convenience feature; ignore errors silently.
        }
    }

    private static void CreateOrUpdateShortcut(string shortcutPath, string exePath)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return;
        }

        // Declared outside the try so finally can release whichever COM objects exist, even if
        // CreateShortcut or Save throws.
        dynamic? shell = null;
        dynamic? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            if (shell == null)
            {
                return;
            }

            // CreateShortcut loads an existing .lnk or starts a new one, so each launch rewrites
            // the target to the current executable path.
            shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;
            shortcut.Description = "DaltaTor Tray";
            shortcut.IconLocation = exePath;
            shortcut.Save();
        }
        finally
        {
            if (shortcut != null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            }

            if (shell != null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    protected override void ExitThreadCore()
    {
        // The timer is stopped first so no Tick can reach the monitor or form after they are
        // disposed.
        _monitorTimer.Stop();
        _monitorTimer.Dispose();
        _pipeServer.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _mainForm.Dispose();
        _monitor.Dispose();
        base.ExitThreadCore();
    }

    private void ShowMainForm()
    {
        _mainForm.RefreshTargets();
        if (!_mainForm.Visible)
        {
            _mainForm.Show();
        }

        _mainForm.WindowState = FormWindowState.Normal;
        _mainForm.Activate();
    }

    private void ExitApp()
    {
        // RequestExit must come before Close, or the FormClosing handler would cancel the close
        // and only hide the form.
        _mainForm.RequestExit();
        _mainForm.Close();
        ExitThread();
    }
}
