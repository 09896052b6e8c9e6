using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuaroZa.Launcher;

/// <summary>
/// QA (--tour NAME): once the first check is over, saves the main screen and each overlay as
/// NAME-screen.png in shotsDir, then closes the window.
/// </summary>
public sealed class Tour(MainWindow window, LauncherViewModel vm, string name, string shotsDir)
{
    public async Task RunAsync()
    {
        while (vm.State is UiState.Checking or UiState.LauncherUpdating)
        {
            await Task.Delay(250);
        }

        await ShotAsync("main");
        foreach (var (screen, overlay) in new (string, Grid)[]
                 {
                     ("settings", window.Settings), ("install", window.InstallDialog), ("uninstall", window.UninstallDialog),
                 })
        {
            window.ShowOverlay(overlay);
            await ShotAsync(screen);
        }
        window.CloseOverlay();
        Log.Write("tour done");
        window.Close();
    }

    private async Task ShotAsync(string screen)
    {
        // Let bindings and layout settle before the picture is taken.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var path = Path.Combine(shotsDir, $"{name}-{screen}.png");
        window.SaveShot(path);
        Log.Write("tour: saved " + path);
    }
}
