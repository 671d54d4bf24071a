/*
 * Appends timestamped lines to named log files in one folder, picked on first use and then cached.
 * Writes share a lock and all errors are swallowed, so logging never throws.
 */
using System;
using System.IO;
using System.Text;

namespace DaltaTor.Tray;

public static class AiDebugger
{
    private static readonly object Sync = new();
    private static string? _resolvedRoot;

    public static void WriteLine(string fileName, string message)
    {
        try
        {
            var filePath = Path.Combine(GetRootPath(), fileName);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
            lock (Sync)
            {
                File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    private static string GetRootPath()
    {
        if (!string.IsNullOrWhiteSpace(_resolvedRoot))
        {
            return _resolvedRoot;
        }

        var candidates = new[]
        {
            @"D:\人工智能除錯檔案",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "人工智能除錯檔案")
        };

        foreach (var candidate in candidates)
        {
            try
            {
                Directory.CreateDirectory(candidate);
                var probe = Path.Combine(candidate, ".probe");
                // Appending an empty string creates .probe if it is missing and shows the folder
                // is writable, without changing its contents.
                File.AppendAllText(probe, string.Empty, Encoding.UTF8);
                _resolvedRoot = candidate;
                return candidate;
            }
            catch
            {
            }
        }

        // The temp-path fallback is cached as well, so later calls do not retry the candidates.
        _resolvedRoot = Path.GetTempPath();
        return _resolvedRoot;
    }
}
