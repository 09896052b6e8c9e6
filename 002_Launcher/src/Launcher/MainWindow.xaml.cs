/*
 * Hosts the launcher view model in a window sized to fit the screen, turns the view model's
 * request events into window actions and sends button clicks to its async methods. Only one
 * overlay is open at a time, held in _overlay; ShowOverlay and CloseOverlay also move the default
 * button and keyboard focus, and both Escape and Cancel step back from Uninstall to Settings. Key
 * art rotation starts paused and runs only while the window is visible, not minimized and not in
 * the Playing state. A QA helper renders the window to a PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using WpfKey = System.Windows.Input.Key;

namespace QuaroZa.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Design size in device-independent pixels; FitToScreen and SaveShot scale from it.
    /// </summary>
    const double DesignW = 1280, DesignH = 720;
    readonly LauncherViewModel _vm;
    readonly LaunchOptions _options;
    readonly ArtRotator _art;
    /// <summary>
    /// The visible overlay, or null when none is open; OverlayOpen, OnKey and the close handlers
    /// read it.
    /// </summary>
    Grid? _overlay;

    public MainWindow(LauncherViewModel vm, LaunchOptions options)
    {
        InitializeComponent();
        _vm = vm;
        _options = options;
        DataContext = vm;
        FitToScreen();
        // Offscreen mode moves the window far outside any display and hides it from the taskbar;
        // BringToFront returns early in this mode, so the window stays hidden.
        if (options.Offscreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -20000; Top = -20000;
            ShowActivated = false; ShowInTaskbar = false;
        }

        vm.InstallDialogRequested += () => ShowOverlay(InstallOverlay, InstallPath);
        vm.MinimizeRequested += () => WindowState = WindowState.Minimized;
        vm.RestoreRequested += BringToFront;
        vm.CloseRequested += () => Close();
        Loaded += OnLoaded;
        PreviewKeyDown += OnKey;

        _art = new ArtRotator(ArtA, ArtB);
        var builtIn = KeyArtLibrary.BuiltIn();
        var cached = KeyArtLibrary.Cached();
        Log.Write($"art: {builtIn.Count} built in, {cached.Count} from the server's last list");
        // Pausing before Start means nothing rotates until OnLoaded calls UpdateArtPause.
        _art.Paused = true;   // held until the window has loaded
        _art.Start(builtIn.Concat(cached), vm.RotateArt);
        // BeginInvoke runs SetFeed on the window's dispatcher, whichever thread raises
        // ArtFeedLoaded.
        vm.ArtFeedLoaded += feed => Dispatcher.BeginInvoke(() => _art.SetFeed(feed));
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LauncherViewModel.State)) UpdateArtPause();
            else if (e.PropertyName == nameof(LauncherViewModel.RotateArt)) _art.Rotate = vm.RotateArt;
        };
        StateChanged += (_, _) => UpdateArtPause();
        IsVisibleChanged += (_, _) => UpdateArtPause();
    }

    // Minimized, hidden or in a game session: nobody is looking at the art.
    void UpdateArtPause() => _art.Paused =
        WindowState == WindowState.Minimized || !IsVisible || _vm.State == UiState.Playing;

    public ArtRotator Art => _art;

    void FitToScreen()
    {
        var wa = SystemParameters.WorkArea;
        // The 48 px margin is taken off the work area, and the scale is capped at 1, so the window
        // never grows past design size. Example: a 1366x728 work area gives min(1318/1280,
        // 680/720) = 0.944, so the window is 1209x680. A 1920x1040 work area gives a scale of 1.0,
        // so the window is 1280x720.
        double scale = Math.Min(1.0, Math.Min((wa.Width - 48) / DesignW, (wa.Height - 48) / DesignH));
        Width = Math.Round(DesignW * scale);
        Height = Math.Round(DesignH * scale);
        // The draggable caption scales with the window so it stays lined up with the artwork.
        Chrome.CaptionHeight = 36 * scale;   // 36 design px of draggable caption
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        MainButton.Focus();
        UpdateArtPause();
        if (_options.Tour is not null)
        {
            // RunAsync is not awaited, so the tour runs alongside StartAsync, which both branches
            // call.
            new Tour(this, _vm, _options.Tour, _options.ShotsDir ?? AppPaths.DataDir).RunAsync();
            await _vm.StartAsync();
        }
        else await _vm.StartAsync();
    }

    public void BringToFront()
    {
        if (_options.Offscreen) return;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Setting Topmost on and then off lifts the window above others without leaving it pinned
        // on top.
        Topmost = true; Topmost = false;
        Focus();
    }

    public bool OverlayOpen => _overlay != null;

    public void ShowOverlay(Grid overlay, IInputElement? focus = null)
    {
        // The previous overlay is collapsed first, so opening another one replaces it and does not
        // stack on it.
        if (_overlay != null) _overlay.Visibility = Visibility.Collapsed;
        _overlay = overlay;
        overlay.Visibility = Visibility.Visible;
        // Enter confirms only in the install overlay; in the other overlays no button is the
        // default.
        MainButton.IsDefault = false;
        InstallGo.IsDefault = overlay == InstallOverlay;
        // Focus is set at Input priority, which comes after layout and render, so the newly
        // visible overlay is ready to receive focus.
        Dispatcher.BeginInvoke(() =>
        {
            var target = focus ?? (overlay == SettingsOverlay ? SettingsDone
                        : overlay == UninstallOverlay ? UninstallCancel : InstallGo);
            Keyboard.Focus(target);
            // Selecting the text lets typing replace a prefilled path at once.
            if (target is TextBox tb) tb.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    public void CloseOverlay()
    {
        if (_overlay == null) return;
        _overlay.Visibility = Visibility.Collapsed;
        _overlay = null;
        InstallGo.IsDefault = false;
        // Returns the Enter key to MainButton, undoing what ShowOverlay changed.
        MainButton.IsDefault = true;
        MainButton.Focus();
    }

    void OnKey(object? sender, KeyEventArgs e)
    {
        // Escape with no overlay open is left unhandled for the rest of the window.
        if (e.Key != WpfKey.Escape || _overlay == null) return;
        // Escape = Cancel; inside Uninstall, Cancel returns to Settings.
        if (_overlay == UninstallOverlay) ShowOverlay(SettingsOverlay);
        else CloseOverlay();
        e.Handled = true;
    }

    async void OnMain(object sender, RoutedEventArgs e) => await _vm.MainActionAsync();
    void OnOpenSettings(object sender, RoutedEventArgs e) => ShowOverlay(SettingsOverlay);
    void OnCloseOverlay(object sender, RoutedEventArgs e)
    {
        if (_overlay == UninstallOverlay) ShowOverlay(SettingsOverlay);
        else CloseOverlay();
    }
    void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void OnClose(object sender, RoutedEventArgs e) => Close();

    async void OnConfirmInstall(object sender, RoutedEventArgs e)
    {
        CloseOverlay();
        await _vm.ConfirmInstallAsync();
    }
    void OnBrowseInstall(object sender, RoutedEventArgs e)
    {
        if (PickFolder(_vm.InstallDirDraft, "Where to install QuaroZa") is { } p)
            _vm.InstallDirDraft = p;
    }

    async void OnMove(object sender, RoutedEventArgs e)
    {
        // A cancelled picker returns before CloseOverlay runs, so Settings stays open.
        if (PickFolder(_vm.InstallDirText, "Move QuaroZa to") is not { } target) return;
        CloseOverlay();
        await _vm.MoveAsync(target);
    }

    string? PickFolder(string start, string title)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = title };
        try
        {
            var dir = start;
            while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
            if (!string.IsNullOrEmpty(dir)) dlg.InitialDirectory = dir;
        }
        catch { }
        // ShowDialog returns a nullable bool; only true yields a folder, and cancel gives null.
        return dlg.ShowDialog(this) == true ? dlg.FolderName : null;
    }

    async void OnVerify(object sender, RoutedEventArgs e)
    {
        CloseOverlay();
        await _vm.VerifyAsync();
    }
    void OnAskUninstall(object sender, RoutedEventArgs e) => ShowOverlay(UninstallOverlay);
    async void OnConfirmUninstall(object sender, RoutedEventArgs e)
    {
        CloseOverlay();
        await _vm.UninstallGameAsync();
    }
    void OnOpenLogs(object sender, RoutedEventArgs e) => _vm.OpenLogs();
    void OnWebsite(object sender, RoutedEventArgs e) => LauncherViewModel.Shell("https://game.example");
    void OnUpdatesPage(object sender, RoutedEventArgs e) => LauncherViewModel.Shell("https://game.example/updates");
    void OnDiscord(object sender, RoutedEventArgs e) => LauncherViewModel.Shell("https://discord.gg/INVITE_CODE");
    void OnSupport(object sender, RoutedEventArgs e) => LauncherViewModel.Shell("https://game.example/report/");

    /// QA: render the window (scaled up) to a PNG.
    public void SaveShot(string path, double scale = 1.5)
    {
        Root.UpdateLayout();
        // With scale 1.5 the bitmap is 1920x1080 pixels at 144 DPI, which is still 1280x720
        // device-independent units, so the shot shows the design layout at a higher resolution.
        int w = (int)(DesignW * scale), h = (int)(DesignH * scale);
        var rtb = new RenderTargetBitmap(w, h, 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(Root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        // The path must include a folder; the folder is created if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    public Grid Settings => SettingsOverlay;
    public Grid InstallDialog => InstallOverlay;
    public Grid UninstallDialog => UninstallOverlay;
}
