using System.Windows;

namespace QuaroZa.Launcher;

/// <summary>Program.Main makes this with the parsed command line; start-up makes the view model and the window.</summary>
public partial class App : Application
{
    public LaunchOptions Options { get; init; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow(new LauncherViewModel(Options), Options);
        MainWindow = window;
        window.Show();
    }
}
