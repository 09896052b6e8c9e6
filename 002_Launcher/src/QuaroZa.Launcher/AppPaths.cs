using System.IO;

namespace QuaroZa.Launcher;

/// <summary>Where the launcher keeps its own files: settings, logs and the news and art caches.</summary>
public static class AppPaths
{
    public static string DataDir { get; private set; } = "";
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string NewsCache => Path.Combine(DataDir, "updates.json");

    /// <summary>dataDir from the command line, or a folder under the user's local app data.</summary>
    public static void Init(string? dataDir)
    {
        DataDir = Path.GetFullPath(dataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaroZa", "Launcher"));
        Directory.CreateDirectory(DataDir);
    }

    /// <summary>The user's own programs folder, which needs no administrator to write.</summary>
    public static string DefaultInstallDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QuaroZa");

    /// <summary>Makes the folder and a probe file in it; false when Windows refuses either.</summary>
    public static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, $".write-probe-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>The launcher's own version, as the build stamps it.</summary>
public static class AppInfo
{
    public static readonly Version Version = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? new Version(v.Major, v.Minor, v.Build)
        : new Version(0, 0, 0);
}
