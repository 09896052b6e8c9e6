/*
 * Starts the launcher: Velopack first handles its install and uninstall hooks, then options are
 * parsed, data paths and logging are set up, and a second launch exits with 0 when the
 * single-instance claim fails. The running instance's OnActivate callback brings its main window
 * forward. The uninstall hook removes the game folder recorded in settings and the data dir.
 */
using System.IO;
using System.Windows;
using QuaroZa.Patcher;

namespace QuaroZa.Launcher;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => UninstallHook.Run())
            .Run();

        var options = LaunchOptions.Parse(args);
        AppPaths.Init(options.DataDir);
        Log.Init();
        Log.Write($"launcher {AppInfo.Version} starting ({string.Join(' ', args)})");

        using var single = SingleInstance.TryClaim(options.DataDir);
        if (single is null) return 0;

        var app = new App { Options = options };
        app.InitializeComponent();
        // Queued through the dispatcher so the window is touched on the UI thread.
        single.OnActivate = () => app.Dispatcher.BeginInvoke(() => (app.MainWindow as MainWindow)?.BringToFront());
        return app.Run();
    }
}

/// Velopack uninstall hook: delete the game folder (if the launcher knows where it is) and the
/// writable data dir.
internal static class UninstallHook
{
    public static void Run()
    {
        // Any exception silently ends the remaining uninstall steps.
        try
        {
            // No options are parsed here, so the data dir comes from passing null.
            AppPaths.Init(null);
            var settings = Settings.Load();
            if (!string.IsNullOrEmpty(settings.InstallDir) && Directory.Exists(settings.InstallDir))
                new Installation(settings.InstallDir).Uninstall();
            Directory.Delete(AppPaths.DataDir, recursive: true);
        }
        catch { }
    }
}
