using System.IO;
using QuaroZa.Patcher;

namespace QuaroZa.Launcher;

/// <summary>What the player chose, kept as settings.json in the data dir.</summary>
public sealed class Settings
{
    public string? InstallDir { get; set; }
    public string? BaseUrl { get; set; }
    public string Channel { get; set; } = "live";
    /// <summary>0 = no limit.</summary>
    public int SpeedLimitMBps { get; set; }
    public OnGameStart OnGameStart { get; set; }
    public string LaunchArgs { get; set; } = "";
    public bool RotateArt { get; set; } = true;
    public int Parallel { get; set; } = 4;

    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    /// <summary>A missing or broken file gives the defaults.</summary>
    public static Settings Load() => Files.ReadJson<Settings>(FilePath) ?? new Settings();

    public void Save() => Files.WriteJsonAtomic(FilePath, this);
}
