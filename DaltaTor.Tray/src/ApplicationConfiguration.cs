namespace DaltaTor.Tray;

/// <summary>
/// net48 has no generated ApplicationConfiguration, so this does the part of it that net48 can.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
