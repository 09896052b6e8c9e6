using System.IO;

namespace QuaroZa.Launcher;

/// <summary>The launcher's log: timestamped lines in LogsDir, from whichever thread is talking.</summary>
public static class Log
{
    private static readonly object _lock = new();
    private static string? _path;

    public static void Init()
    {
        Directory.CreateDirectory(AppPaths.LogsDir);
        _path = Path.Combine(AppPaths.LogsDir, "launcher.log");
    }

    public static void Write(string text)
    {
        lock (_lock)
        {
            if (_path is null)
            {
                return;
            }
            try
            {
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // a log that can't be written must not take the launcher down with it
            }
        }
    }
}
