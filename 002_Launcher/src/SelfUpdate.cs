/*
 * Wraps a Velopack UpdateManager for the launcher. If building the manager fails, it stays null,
 * IsInstalled reports false, CheckAsync returns null and CurrentVersion falls back to
 * AppInfo.Version. Download and apply are meant to follow a non-null CheckAsync result, which
 * requires a manager.
 */
using Velopack;
using Velopack.Sources;
using QuaroZa.Patcher;

namespace QuaroZa.Launcher;

/// Keeps the launcher itself current through Velopack, using the release feed under
/// the base URL's launcher/ folder.
public sealed class SelfUpdater
{
    readonly UpdateManager? _mgr;

    public SelfUpdater(Uri baseUrl)
    {
        try
        {
            var src = new SimpleWebSource(new Uri(ReleaseFeed.EnsureSlash(baseUrl), "launcher/").AbsoluteUri);
            _mgr = new UpdateManager(src);
        }
        catch (Exception e) { Log.Write("self-update unavailable: " + e.Message); }
    }

    public bool IsInstalled
    {
        get
        {
            try { return _mgr?.IsInstalled == true; }
            catch { return false; }
        }
    }

    public Version CurrentVersion
    {
        get
        {
            try
            {
                // Reduced to Major.Minor.Patch, so 1.4.2-beta becomes 1.4.2.
                if (IsInstalled) { var v = _mgr!.CurrentVersion; if (v is not null) return new Version(v.Major, v.Minor, v.Patch); }
            }
            catch { }
            return AppInfo.Version;
        }
    }

    public async Task<UpdateInfo?> CheckAsync()
    {
        if (!IsInstalled) return null;
        try { return await _mgr!.CheckForUpdatesAsync(); }
        catch (Exception e) { Log.Write("launcher update check failed: " + e.Message); return null; }
    }

    public Task DownloadAsync(UpdateInfo info, Action<int> progress) => _mgr!.DownloadUpdatesAsync(info, progress);

    public void ApplyAndRestart(UpdateInfo info, string[] args) => _mgr!.ApplyUpdatesAndRestart(info.TargetFullRelease, args);
}
