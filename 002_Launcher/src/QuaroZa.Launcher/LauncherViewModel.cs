/*
 * Drives the launcher window. It checks for a newer launcher, fetches the release manifest and
 * news, picks a UiState for what the game folder needs, and runs install, update or repair work
 * through GamePatcher. Control runs StartAsync, then TrySelfUpdateAsync, then RefreshAsync, then
 * DecideAsync, which sets State. MainActionAsync then acts on State, usually by calling
 * RunWorkAsync, which ends in DecideAsync, a paused view or an error view. The fields _inst,
 * _installed, _remote, _patcher, _workCts and _retry are shared by all of these. A 250 ms
 * dispatcher timer samples the patcher's progress while work runs, and every change of State
 * re-announces the properties computed from it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using QuaroZa.Patcher;
using Velopack;

namespace QuaroZa.Launcher;

public sealed class LauncherViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Start-up overrides. InstallDir and BaseUrl win over saved settings, and NoSelfUpdate skips
    /// the launcher update check in StartAsync.
    /// </summary>
    private readonly LaunchOptions _options;
    /// <summary>
    /// Loaded once in the constructor. Each settings-backed property below saves it again as soon
    /// as it is set.
    /// </summary>
    private readonly Settings _settings;
    private readonly Uri _baseUrl;
    /// <summary>
    /// One client is shared by the manifest, news and art fetches and by every GamePatcher this
    /// class creates.
    /// </summary>
    private readonly HttpClient _http;
    private readonly SelfUpdater _self;
    /// <summary>
    /// Ticks every 250 ms at Background priority and calls SampleProgress. RunWorkAsync starts it,
    /// and each outcome of its try stops it.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Null until an install folder is known. It is cleared again by an uninstall and replaced by a
    /// move.
    /// </summary>
    private Installation? _inst;
    /// <summary>
    /// _remote is the manifest offered by the feed and _installed the one recorded in the game
    /// folder; either is null when unknown.
    /// </summary>
    private ReleaseManifest? _remote, _installed;
    /// <summary>
    /// The last manifest fetch failure. AvailableLabel reads it, and it is the error shown when
    /// there is no manifest to work from.
    /// </summary>
    private PatchException? _remoteError;
    /// <summary>
    /// The patcher of the current or most recent work. MainText, MainKind, Pause and SampleProgress
    /// read its phase.
    /// </summary>
    private GamePatcher? _patcher;
    /// <summary>
    /// Set only while RunWorkAsync is running, so Pause does nothing when it is null.
    /// </summary>
    private CancellationTokenSource? _workCts;
    /// <summary>
    /// Marks a cancellation as a pause. Only a cancellation with this flag set is caught as one;
    /// any other is reported as an error.
    /// </summary>
    private bool _pauseAsked;
    /// <summary>
    /// What the RETRY button runs in the Error state. RefreshAsync, RunWorkAsync and ShowError set
    /// it.
    /// </summary>
    private Func<Task>? _retry;
    /// <summary>
    /// The game process this launcher started or found. The Exited handler in WatchGame clears it.
    /// </summary>
    private Process? _game;
    /// <summary>
    /// A launcher update found by SelfUpdater. It is kept so the NeedsLauncher button can apply it
    /// without checking again.
    /// </summary>
    private UpdateInfo? _launcherUpdate;

    private UiState _state;
    private double _progress;
    private bool _showProgress, _progressPaused;
    /// <summary>
    /// Given its value in the constructor.
    /// </summary>
    private string _installDirDraft = null!;

    public ObservableCollection<NewsItem> News { get; } =
        [];
    /// <summary>
    /// Starts true, so the view shows its empty-news look until LoadNews has run.
    /// </summary>
    private bool _newsEmpty = true;
    /// <summary>
    /// The unfiltered news list. It is kept so LoadNews can filter it again once the installed or
    /// remote version changes.
    /// </summary>
    private List<NewsFeed.Entry> _newsAll = [];

    /// <summary>
    /// Win32 calls used by Play, GameInFront and OwnWindow to hand focus to the game and to see
    /// which window is in front.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    // --- things the UI shows ---
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The view model never touches the window itself. The view subscribes to these to minimise,
    /// restore or close it.
    /// </summary>
    public event Action? MinimizeRequested, RestoreRequested, CloseRequested;
    /// <summary>
    /// Setting a new value raises State and then, through Refreshed, every property computed from
    /// it. Setting the same value raises nothing.
    /// </summary>
    public UiState State
    {
        get => _state;
        private set
        {
            if (Set(ref _state, value))
            {
                Refreshed();
            }
        }
    }

    public double Progress
    {
        get => _progress;
        private set
        {
            Set(ref _progress, value);
        }
    }

    public bool ShowProgress
    {
        get => _showProgress;
        private set
        {
            Set(ref _showProgress, value);
        }
    }

    public bool ProgressPaused
    {
        get => _progressPaused;
        private set
        {
            Set(ref _progressPaused, value);
        }
    }

    /// <summary>
    /// Checking reads PLAY, but MainKind is Off for it, so the button shows PLAY disabled while the
    /// check runs.
    /// </summary>
    public string MainText => State switch
                              {
                                  UiState.Ready => "PLAY",
                                  UiState.NotInstalled => "INSTALL",
                                  UiState.UpdateAvailable => "UPDATE",
                                  UiState.Paused => "RESUME",
                                  UiState.NeedsLauncher => "UPDATE",
                                  UiState.NeedsRepair => "REPAIR",
                                  UiState.Working => _patcher?.Progress.Phase == PatchPhase.Installing ? "INSTALLING" : "PAUSE",
                                  UiState.Checking => "PLAY",
                                  UiState.Playing => "PLAYING",
                                  UiState.LauncherUpdating => "UPDATING",
                                  UiState.Busy => "PLEASE WAIT",
                                  UiState.Error => "RETRY",
                                  _ => "PLAY",
                              };

    /// <summary>
    /// Checking, Playing, LauncherUpdating and Busy fall to Off, which disables the button through
    /// MainEnabled.
    /// </summary>
    public ButtonKind MainKind => State switch
                                  {
                                      UiState.Ready or UiState.NotInstalled or UiState.UpdateAvailable or UiState.Paused or UiState.NeedsLauncher
                                          or UiState.Error => ButtonKind.Go,
                                      UiState.NeedsRepair => ButtonKind.Wear,
                                      // Work that can still be paused shows PAUSE; the install step can't be.
                                      UiState.Working => _patcher?.Progress.Phase == PatchPhase.Installing ? ButtonKind.Off : ButtonKind.Quiet,
                                      _ => ButtonKind.Off,
                                  };

    public bool MainEnabled => MainKind != ButtonKind.Off;

    /// <summary>
    /// Rebuilds News from the full list, keeping only the entries NewsFeed.Visible allows for the
    /// remote and installed versions. Each entry gets up to three sections in the order New,
    /// Changed, Fixed. Each line is split by SplitLead into a lead and the rest.
    /// </summary>
    private void LoadNews(List<NewsFeed.Entry> all)
    {
        _newsAll = all;
        News.Clear();
        foreach (NewsFeed.Entry v in NewsFeed.Visible(all, _remote?.Version, _installed?.Version))
        {
            var sections = new List<NewsSection>();
            foreach ((string label, List<string>? lines) in new (string, List<string>?)[]
                                                            {
                                                                ("New", v.New),
                                                                ("Changed", v.Changed),
                                                                ("Fixed", v.Fixed)
                                                            })
            {
                // The pattern skips both a null list and an empty one, so a section with no lines
                // is never added.
                if (lines is not { Count: > 0 })
                {
                    continue;
                }

                sections.Add(new NewsSection
                             {
                                 Label = label,
                                 Lines = [.. lines.Select(l =>
                                                          {
                                                              (string lead, string rest) = NewsFeed.SplitLead(l);
                                                              return new NewsLine
                                                                     {
                                                                         Lead = lead,
                                                                         Rest = rest
                                                                     };
                                                          })]
                             });
            }

            // The installed version is tagged "Installed". The remote version is tagged "Update"
            // only when something is installed and it is a different version. For example,
            // installed 1.2 and remote 1.3 give "Installed" on 1.2 and "Update" on 1.3, while a
            // machine with nothing installed shows no tags.
            bool installed = _installed?.Version  == v.Version,
                 hasUpdate = !installed && _remote?.Version == v.Version && _installed != null;
            News.Add(new NewsItem
                     {
                         Version = v.Version,
                         Title = v.Title ?? "",
                         Tag = installed ? "Installed" : hasUpdate ? "Update" : "",
                         TagIsUpdate = hasUpdate,
                         Sections = sections
                     });
        }

        // Announced after the rebuild, so the view swaps to its empty look only when no entry is
        // visible.
        NewsEmpty = News.Count == 0;
    }

    // --- art ---
    /// <summary>Key art from the feed, once it has been synced.</summary>
    public event Action<IReadOnlyList<KeyArt>>? ArtFeedLoaded;
    /// <summary>
    /// Raises ArtFeedLoaded only when SyncAsync returns a list. A null result leaves whatever art
    /// is already shown.
    /// </summary>
    private async Task RefreshArtAsync()
    {
        List<KeyArt>? local = await KeyArtLibrary.SyncAsync(_http, _baseUrl);
        if (local != null)
        {
            ArtFeedLoaded?.Invoke(local);
        }
    }

    // --- The speedometer ---
    private readonly RateLimiter _limiter = new();
    /// <summary>
    /// Pairs of time and bytes done, taken while downloading. SampleProgress works out the speed
    /// from them.
    /// </summary>
    private readonly Queue<(DateTime At, long Bytes)> _samples = [];

    /// <summary>
    /// _workKind is the kind last passed to RunWorkAsync or the kind recorded with staged data, and
    /// it chooses the titles and what RESUME runs.
    /// </summary>
    private string _workKind = "install", _statusTitle = "Checking for updates", _statusDetail = "", _progressText = "", _marker = "";

    /// <summary>
    /// The install folder comes from options, then settings. The base URL comes from options, then
    /// settings, then a built-in default.
    /// </summary>
    public LauncherViewModel(LaunchOptions options)
    {
        _options = options;
        _settings = Settings.Load();
        if (options.InstallDir != null)
        {
            _settings.InstallDir = options.InstallDir;
        }

        string url = options.BaseUrl ?? _settings.BaseUrl ?? "https://downloads.game-site.example";
        _baseUrl = new Uri(url);
        _http = GamePatcher.CreateHttpClient($"QuaroZaLauncher/{AppInfo.Version}");
        _self = new SelfUpdater(_baseUrl);
        // MB/s becomes bytes per second; the long literal keeps the product 64-bit. For example, 5
        // gives 5 × 1024 × 1024 = 5,242,880.
        _limiter.BytesPerSecond = _settings.SpeedLimitMBps * 1024L * 1024;

        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => SampleProgress();

        // The installed manifest is read from disk only when a folder has been saved; otherwise
        // _inst and _installed stay null.
        if (!string.IsNullOrEmpty(_settings.InstallDir))
        {
            _inst = new Installation(_settings.InstallDir);
            _installed = _inst.LoadInstalled();
        }

        // The install dialog starts from the saved folder or, when there is none, the default
        // folder.
        _installDirDraft = _settings.InstallDir ?? AppPaths.DefaultInstallDir();
        Log.Write($"base {_baseUrl}, channel {_settings.Channel}, install {_settings.InstallDir ?? "(none yet)"}");
        // Cached news shows at once, before the network fetch started in StartAsync.
        LoadNews(NewsFeed.LoadCached());
    }

    // --- what the form shows and the buttons do ---

    public event Action? InstallDialogRequested;

    public string InstalledLabel => _installed == null ? "Not installed" : "Installed";
    public string InstalledText  => _installed?.Version ?? "";
    /// <summary>
    /// There are three cases: no manifest and no error means the check is still running, no
    /// manifest with an error means it failed, and a manifest means "Available".
    /// </summary>
    public string AvailableLabel => _remote == null ? _remoteError == null ? "Checking for updates" : "Can't check for updates" : "Available";
    public string AvailableText  => _remote?.Version ?? "";
    public string LauncherVersionText => $"Launcher {_self.CurrentVersion}";

    public bool NewsEmpty
    {
        get => _newsEmpty;
        private set => Set(ref _newsEmpty, value);
    }

    /// <summary>
    /// Prefers the live installation's root, then the saved folder.
    /// </summary>
    public string InstallDirText => _inst?.Root ?? _settings.InstallDir ?? "Not installed yet";

    /// <summary>
    /// Empty when nothing is installed; otherwise it is the installed manifest's TotalBytes,
    /// formatted.
    /// </summary>
    public string InstallSizeText => _installed == null ? "" : "Uses " + Format.Size(_installed.TotalBytes);

    public bool IsInstalled => _installed != null;

    /// <summary>The managing buttons: only while there's a game to speak of and nothing in the way.</summary>
    public bool CanManage => IsInstalled
                          && State is UiState.NeedsLauncher or UiState.UpdateAvailable or UiState.Ready or UiState.NeedsRepair or UiState.Error;

    /// <summary>
    /// Negative values are clamped to 0. The same RateLimiter instance is handed to running work
    /// through PatchOptions, and it is updated here as well as saved.
    /// </summary>
    public int SpeedLimit
    {
        get => _settings.SpeedLimitMBps;
        set
        {
            _settings.SpeedLimitMBps = Math.Max(0, value);
            _limiter.BytesPerSecond = _settings.SpeedLimitMBps * 1024L * 1024;
            _settings.Save();
            OnChanged();
        }
    }

    /// <summary>
    /// Read by Play to decide whether the launcher stays open, minimises or closes once the game is
    /// up.
    /// </summary>
    public OnGameStart GameStart
    {
        get => _settings.OnGameStart;
        set
        {
            _settings.OnGameStart = value;
            _settings.Save();
            OnChanged();
        }
    }

    public string LaunchArgs
    {
        get => _settings.LaunchArgs;
        set
        {
            // A null value is stored as "", so Play always passes a string as the game's
            // arguments.
            _settings.LaunchArgs = value ?? "";
            _settings.Save();
            OnChanged();
        }
    }

    public bool RotateArt
    {
        get => _settings.RotateArt;
        set
        {
            _settings.RotateArt = value;
            _settings.Save();
            OnChanged();
        }
    }

    /// <summary>
    /// The space texts are computed from the draft folder, so a change re-announces them as well.
    /// </summary>
    public string InstallDirDraft
    {
        get => _installDirDraft;
        set
        {
            if (Set(ref _installDirDraft, value))
            {
                Notify(nameof(InstallSpaceText), nameof(InstallSpaceShort));
            }
        }
    }

    /// <summary>
    /// E.g. "250 MB download, 1.4 GB on disk. 9.2 GB free on C:".
    /// </summary>
    public string InstallSpaceText
    {
        // Empty until a manifest is known. For example, DownloadBytes of 250 MB, TotalBytes of 1.4
        // GB and 9.2 GB free on "C:\" give the text in the summary. DriveName trims "C:\" to "C:".
        // When the free space can't be read, the text stops after "on disk".
        get
        {
            if (_remote == null)
            {
                return "";
            }

            long total = _remote.TotalBytes, dl = _remote.DownloadBytes;
            string text = Format.Size(dl) + " download, " + Format.Size(total) + " on disk";
            long? free = FreeSpace(InstallDirDraft);
            return free == null ? text : text + ". " + Format.Size(free.Value) + " free on " + DriveName(InstallDirDraft);
        }
    }

    public bool InstallSpaceShort
    {
        get
        {
            if (_remote == null)
            {
                return false;
            }

            long? free = FreeSpace(InstallDirDraft);
            // Both the download and the unpacked files must fit. For example, 1.4 GB on disk plus
            // 0.25 GB of download needs 1.65 GB, so 1.5 GB free counts as short. An unknown free
            // space never counts as short.
            return free != null && free < _remote.TotalBytes + _remote.DownloadBytes;
        }
    }

    /// <summary>
    /// News and art are started without being awaited, so they load while the self-update check and
    /// the refresh run. When a launcher update is applied, the refresh is skipped, because the
    /// launcher restarts.
    /// </summary>
    public async Task StartAsync()
    {
        RefreshNewsAsync();
        RefreshArtAsync();
        if (!_options.NoSelfUpdate && await TrySelfUpdateAsync())
        {
            return;
        }

        await RefreshAsync();
    }

    // --- The launcher updating itself ---

    private async Task<bool> TrySelfUpdateAsync()
    {
        // The result is kept in _launcherUpdate, so a later NeedsLauncher press can reuse it.
        _launcherUpdate = await _self.CheckAsync();
        if (_launcherUpdate == null)
        {
            return false;
        }

        Log.Write($"launcher update {_launcherUpdate.TargetFullRelease.Version} available");
        return await ApplyLauncherUpdateAsync();
    }

    /// <summary>
    /// Returns true only once ApplyAndRestart has been called. On failure it hides the progress and
    /// returns false, and the caller chooses the next state.
    /// </summary>
    private async Task<bool> ApplyLauncherUpdateAsync()
    {
        if (_launcherUpdate == null)
        {
            return false;
        }

        State = UiState.LauncherUpdating;
        SetStatus("Updating the launcher", $"Version {_launcherUpdate.TargetFullRelease.Version}");
        ShowProgress = true;
        ProgressPaused = false;
        try
        {
            // The callback reports whole percent (0 to 100). It is posted to the dispatcher so the
            // bound properties change on the UI thread.
            await _self.DownloadAsync(_launcherUpdate, p => Application.Current.Dispatcher.BeginInvoke(() =>
                                                                                                        {
                                                                                                            Progress = p / 100.0;
                                                                                                            ProgressText = $"{p}%";
                                                                                                        }));
            Log.Write("launcher update downloaded, restarting");
            // Passes this launcher's own arguments, minus the program path, so the restarted
            // launcher keeps them.
            _self.ApplyAndRestart(_launcherUpdate, Environment.GetCommandLineArgs().Skip(1).ToArray());
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"launcher update failed: {ex}");
            ShowProgress = false;
            return false;
        }
    }

    // --- Working out what's to be done, quickly, while they read the news ---

    public async Task RefreshAsync()
    {
        // Makes itself the retry target, so an error raised before DecideAsync picks another one
        // retries the whole check.
        State = UiState.Checking;
        SetStatus("Checking for updates", "");
        ShowProgress = false;
        _retry = RefreshAsync;

        // An install killed at the wrong moment has to be finished or rolled back before anything else reads the game folder.
        if (_inst != null)
        {
            // Recover returns true when it finished an interrupted update. A failure is only
            // logged, and the check goes on.
            try
            {
                if (new GamePatcher(_inst, ReleaseFeed.PcBase(_baseUrl), _http, Log.Write).Recover())
                {
                    Log.Write("finished an interrupted update");
                }
            }
            catch (Exception ex)
            {
                Log.Write("couldn't finish the interrupted update: " + ex.Message);
            }

            // Read again because recovery may have changed which release the folder holds.
            _installed = _inst.LoadInstalled();
        }

        _remoteError = null;
        try
        {
            // Not cancellable. The manifest is checked against TrustedKeys.Keys and fetched for
            // the channel saved in settings.
            _remote = await ReleaseFeed.FetchAsync(_http, _baseUrl, TrustedKeys.Keys, default, _settings.Channel);
        }
        catch (PatchException ex)
        {
            _remoteError = ex;
            Log.Write($"manifest: {ex.Kind}: {ex.Message}");
            // A rejection also drops a manifest kept from an earlier fetch, so a manifest that
            // failed its check is never acted on. Other failures keep the last good manifest.
            if (ex.Kind is PatchErrorKind.Rejected)
            {
                _remote = null;
            }
        }

        // State is still Checking, so the State setter won't announce these. The news is filtered
        // again against the new versions.
        Notify(nameof(AvailableText), nameof(InstalledText), nameof(InstallSpaceText), nameof(InstallSpaceShort));
        LoadNews(_newsAll);
        await DecideAsync();
    }

    /// <summary>
    /// Checks run in priority order: a running game, a launcher too old for the release, nothing
    /// installed, broken files, a newer release, and finally Ready. The first that applies sets
    /// State and returns.
    /// </summary>
    private async Task DecideAsync()
    {
        Process? running = FindRunningGame();
        if (running != null)
        {
            WatchGame(running);
            return;
        }

        // Checked before anything about the game, so no update starts with a launcher the release
        // doesn't accept.
        if (_remote != null && ReleasePolicy.LauncherTooOld(_remote, _self.CurrentVersion))
        {
            State = UiState.NeedsLauncher;
            SetStatus("This update needs a newer launcher", "Update the launcher, then the game.");
            return;
        }

        if (_installed == null)
        {
            if (_remote == null)
            {
                ShowError(_remoteError, RefreshAsync);
                return;
            }

            PendingInfo? pending = _inst?.LoadPending();
            // Staged bytes count only when the pending record belongs to this release. For
            // example, pending Seq 41 against a remote Seq of 42 gives 0, and the plain
            // NotInstalled view is shown.
            long staged = _inst != null && pending != null && pending.Seq == _remote.Seq ? _inst.StagedBytes(_remote) : 0;
            if (staged > 0)
            {
                _workKind = "install";
                ShowPaused(staged, _remote.DownloadBytes, "Install paused");
                return;
            }

            State = UiState.NotInstalled;
            SetStatus("Not installed", Format.Size(_remote.DownloadBytes) + " download, " + Format.Size(_remote.TotalBytes) + " on disk");
            return;
        }

        List<string> broken;
        try
        {
            State = UiState.Checking;
            SetStatus("Checking game files", "");
            // Copied into locals so the background lambda doesn't read fields that the UI thread
            // may reassign meanwhile.
            Installation inst = _inst!;
            ReleaseManifest installed = _installed;
            // QuickCheck runs on the thread pool and returns the names of files that fail it.
            broken = await Task.Run(() => inst.QuickCheck(installed));
        }
        catch (Exception ex)
        {
            Log.Write("quick check: " + ex.Message);
            // A check that throws counts as one broken file, so the flow falls into repair, or
            // into an error when no manifest is known.
            broken = ["?"];
        }

        if (broken.Count > 0)
        {
            Log.Write($"{broken.Count} files need repair: {string.Join(", ", broken.Take(5))}");
            // Repair needs the manifest, so without one the count goes into the error text.
            if (_remote == null)
            {
                ShowError(_remoteError, RefreshAsync, $"{broken.Count} game files are missing or damaged, and the download server can't be reached to repair them.");
                return;
            }

            State = UiState.NeedsRepair;
            Marker = "Wear";
            // keepMarker keeps the "Wear" marker just set; the title switches between singular and
            // plural.
            SetStatus(broken.Count == 1 ? "A game file is missing or damaged" : $"{broken.Count} game files are missing or damaged", "Repair downloads only what's needed.", true);
            return;
        }

        if (_remote != null)
        {
            // An older offer is only logged and falls through to Ready, so a server can't move the
            // game backwards.
            ReleaseCompare compare = ReleasePolicy.Compare(_installed, _remote);
            if (compare == ReleaseCompare.Older)
            {
                Log.Write($"server offered seq {_remote.Seq}, older than the installed {_installed.Seq}: ignored");
            }

            // A newer release with the same files is adopted by writing its manifest into the
            // folder, with no download.
            if (compare == ReleaseCompare.Newer && ReleasePolicy.SameFiles(_installed, _remote))
            {
                _inst!.WriteInstalled(_remote);
                _installed = _remote;
                Notify(nameof(InstalledText), nameof(InstalledLabel));
            }
            else if (compare == ReleaseCompare.Newer)
            {
                PendingInfo? pending = _inst!.LoadPending();
                // The paused total is the larger of needed and staged, so the bar never passes
                // full. For example, 300 MB staged with 250 MB needed reads "300 MB of 300 MB".
                long staged = pending != null && pending.Seq == _remote.Seq ? _inst.StagedBytes(_remote) : 0;
                long needed = ReleasePolicy.UpdateBytes(_installed, _remote);
                if (staged > 0)
                {
                    // RESUME continues the kind recorded with the staged data, which can differ
                    // from "update".
                    _workKind = pending!.Kind;
                    ShowPaused(staged, Math.Max(needed, staged), "Update paused");
                    return;
                }

                State = UiState.UpdateAvailable;
                SetStatus("Update " + _remote.Version + " is ready", Format.Size(needed) + " to download");
                return;
            }
        }

        State = UiState.Ready;
        // Reached with no manifest too, since an unreachable server shouldn't stop play.
        SetStatus("Ready to play", _remote == null ? "Couldn't check for updates. You can still play." : "Up to date");
    }

    // --- The main button ---

    public async Task MainActionAsync()
    {
        // Checking, Playing, LauncherUpdating and Busy have no case, so a press in those states
        // does nothing.
        switch (State)
        {
            case UiState.Ready:
                Play();
                break;
            case UiState.NotInstalled:
                InstallDialogRequested?.Invoke();
                break;
            case UiState.Paused:
                await RunWorkAsync(_workKind);
                break;
            case UiState.UpdateAvailable:
                await RunWorkAsync("update");
                break;
            case UiState.NeedsRepair:
                await RunWorkAsync("repair");
                break;
            case UiState.Working:
                Pause();
                break;
            case UiState.NeedsLauncher:
                // The state can be reached without the start-up check finding an update, as with
                // NoSelfUpdate, so it is looked up here.
                if (_launcherUpdate == null)
                {
                    _launcherUpdate = await _self.CheckAsync();
                }

                if (!await ApplyLauncherUpdateAsync())
                {
                    _retry = RefreshAsync;
                    ShowError(null, RefreshAsync, "Couldn't update the launcher.", "Check your connection and try again. If it keeps failing, download it again from game-site.example.");
                }

                break;
            case UiState.Error:
                // Falls back to a full refresh when no retry was recorded, as after an error
                // raised with a null retry.
                if (_retry != null)
                {
                    await _retry();
                }
                else
                {
                    await RefreshAsync();
                }

                break;
        }
    }

    public async Task ConfirmInstallAsync()
    {
        // Resolves the chosen folder before it is tested, saved or used.
        string root = ChooseInstallRoot(InstallDirDraft);
        if (!AppPaths.CanWrite(root))
        {
            // The retry reopens the install dialog so another folder can be picked.
            ShowError(null, () =>
                            {
                                InstallDialogRequested?.Invoke();
                                return Task.CompletedTask;
                            }, "Windows won't let the launcher write there", "Pick another folder.");
            return;
        }

        _settings.InstallDir = root;
        _settings.Save();
        _inst = new Installation(root);
        // An install already present in the chosen folder turns the work into a repair rather than
        // a fresh install.
        _installed = _inst.LoadInstalled();
        Notify(nameof(InstallDirText));
        Log.Write("install folder: " + root);
        await RunWorkAsync(_installed == null ? "install" : "repair");
    }

    /// <summary>A drive root, or a folder already holding other things, gets a "QuaroZa" folder of its own; an empty folder, one already named so, or an existing install is used as it is.</summary>
    private static string ChooseInstallRoot(string picked)
    {
        // Trims spaces and quotes, makes the path absolute and drops a trailing separator.
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked.Trim().Trim('"'))),
               name = Path.GetFileName(path);
        // A path is a drive root when it equals its own root once trailing backslashes are gone,
        // as with "D:\".
        bool root = Path.GetPathRoot(path)?.TrimEnd('\\') == path.TrimEnd('\\');
        bool ours = name.Equals("QuaroZa", StringComparison.OrdinalIgnoreCase);
        bool empty = !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any()
                  || Directory.Exists(Path.Combine(path, ".launcher"));
        // For example, "D:\" gives "D:\QuaroZa", a non-empty "D:\Games" gives "D:\Games\QuaroZa",
        // and "D:\Games\QuaroZa" or an empty "D:\New" stays as it is.
        return root || (!ours && !empty) ? Path.Combine(path, "QuaroZa") : path;
    }

    // --- Actually doing something ---

    private async Task RunWorkAsync(string kind)
    {
        // There is nowhere to work without a folder, so the install dialog is asked for instead.
        if (_inst == null)
        {
            InstallDialogRequested?.Invoke();
            return;
        }

        // One refresh is tried. If there is still no manifest, the refresh has already shown the
        // resulting state.
        if (_remote == null)
        {
            await RefreshAsync();
            if (_remote == null)
            {
                return;
            }
        }

        // The retry repeats the same kind once the game is closed.
        if (FindRunningGame() != null)
        {
            ShowError(null, () => RunWorkAsync(kind), "Close QuaroZa first", "The game is running, so its files can't be changed.");
            return;
        }

        // Each run gets a fresh cancellation source, patcher and speed samples. _patcher is set
        // before State, because the State setter announces MainText, which reads the patcher's
        // phase.
        _workKind = kind;
        _retry = () => RunWorkAsync(kind);
        _pauseAsked = false;
        _workCts = new CancellationTokenSource();
        _patcher = new GamePatcher(_inst, ReleaseFeed.PcBase(_baseUrl), _http, Log.Write);
        _samples.Clear();
        State = UiState.Working;
        ShowProgress = true;
        ProgressPaused = false;
        Progress = 0;
        ProgressText = "";
        SetStatus(WorkTitle(kind), "");
        _timer.Start();

        try
        {
            // The plan is made and then applied with the same token, so a pause can stop either
            // step. The parallel count is clamped, so 0 becomes 1 and 20 becomes 8.
            PatchPlan plan = await _patcher.PlanAsync(_remote, kind == "repair", _workCts.Token);
            await _patcher.ApplyAsync(plan, new PatchOptions { Parallel = Math.Clamp(_settings.Parallel, 1, 8), Limiter = _limiter }, _workCts.Token);

            // The folder's record is read back instead of assumed, and DecideAsync then picks the
            // next state, normally Ready.
            _installed = _inst.LoadInstalled();
            Log.Write($"{kind} finished: {_patcher.Stats}");
            _timer.Stop();
            ShowProgress = false;
            Notify(nameof(InstalledText), nameof(InstallSizeText), nameof(IsInstalled), nameof(InstallDirText));
            await DecideAsync();
        }
        catch (OperationCanceledException) when (_pauseAsked)
        {
            _timer.Stop();
            long staged = _inst.StagedBytes(_remote);
            // An install's total is the release download size. An update or repair uses the
            // patcher's total, but never less than what is staged.
            long total = kind == "install" ? _remote.DownloadBytes : Math.Max(staged, _patcher.Progress.Total);
            ShowPaused(staged, total, kind == "install" ? "Install paused" : kind == "repair" ? "Repair paused" : "Update paused");
        }
        catch (PatchException ex)
        {
            _timer.Stop();
            Log.Write($"{kind} failed: {ex.Kind}: {ex.Message} {ex.InnerException?.Message}");
            ShowError(ex, () => RunWorkAsync(kind));
        }
        catch (Exception ex)
        {
            _timer.Stop();
            Log.Write($"{kind} failed: {ex}");
            // Wrapped as Io, which has no case of its own in ShowError, so the generic message
            // about the game files is shown.
            ShowError(new PatchException(PatchErrorKind.Io, ex.Message, ex), () => RunWorkAsync(kind));
        }
        finally
        {
            // Runs on every path, so a Pause after the work has ended finds no source and does
            // nothing.
            _workCts?.Dispose();
            _workCts = null;
        }
    }

    /// <summary>
    /// Any kind other than "install" or "repair" reads as an update.
    /// </summary>
    private string WorkTitle(string kind) => kind switch
                                             {
                                                 "install" => "Installing " + _remote?.Version, "repair" => "Repairing game files",
                                                 _ => "Updating to " + _remote?.Version,
                                             };

    /// <summary>PAUSE isn't cancel: what's done so far is kept on disk, and the install step itself can't be paused.</summary>
    private void Pause()
    {
        // Ignored when no work is running or once the patcher is installing files.
        if (_workCts == null || _patcher?.Progress.Phase == PatchPhase.Installing)
        {
            return;
        }

        _pauseAsked = true;
        _workCts.Cancel();
        Log.Write("paused");
    }

    // --- Progress numbers ---

    private void ShowPaused(long done, long total, string title)
    {
        State = UiState.Paused;
        ShowProgress = true;
        ProgressPaused = true;
        // The bar is clamped to 0 to 1, and a total of 0 gives an empty bar.
        Progress = total > 0 ? Math.Clamp((double)done / total, 0, 1) : 0;
        ProgressText = Format.Size(done) + " of " + Format.Size(total);
        SetStatus(title, "Resume picks up where it stopped.");
    }

    /// <summary>
    /// Runs on each timer tick. A tick that arrives after the work has paused or failed finds
    /// another State and does nothing.
    /// </summary>
    private void SampleProgress()
    {
        ProgressCounter? p = _patcher?.Progress;
        if (p == null || State != UiState.Working)
        {
            return;
        }

        long done = p.Done, total = p.Total;
        switch (p.Phase)
        {
            case PatchPhase.Checking:
                StatusTitle = _workKind == "repair" ? "Checking game files" : WorkTitle(_workKind);
                // A total of 0 leaves the bar empty and the size text blank.
                Progress = total > 0 ? (double)done / total : 0;
                ProgressText = total > 0 ? Format.Size(done) + " of " + Format.Size(total) : "";
                StatusDetail = $"Checking files, {p.FilesDone} of {p.FilesTotal}";
                break;
            case PatchPhase.Downloading:
                StatusTitle = WorkTitle(_workKind);
                Progress = total > 0 ? (double)done / total : 0;
                ProgressText = Format.Size(done) + " of " + Format.Size(total);
                DateTime now = DateTime.UtcNow;
                _samples.Enqueue((now, done));
                // Samples older than four seconds are dropped, but at least two are always kept.
                // The speed is the bytes gained since the oldest sample over the time since it.
                // For example, 100 MB three seconds ago and 160 MB now give 20 MB/s, and 500 MB
                // left at that speed is 25 seconds. The first tick has a span under 0.4 s and
                // reads "Starting the download".
                while (_samples.Count > 2 && (now - _samples.Peek().At).TotalSeconds > 4)
                {
                    _samples.Dequeue();
                }

                (DateTime at, long bytes) first = _samples.Peek();
                double span = (now - first.at).TotalSeconds;
                double rate = span > 0.4 ? (done - first.bytes) / span : 0;
                StatusDetail = rate > 0 ? Format.Speed(rate) + ", " + Format.TimeLeft((total - done) / rate) : "Starting the download";
                if (_settings.SpeedLimitMBps > 0)
                {
                    StatusDetail += $" (limited to {_settings.SpeedLimitMBps} MB/s)";
                }

                break;
            case PatchPhase.Installing:
                StatusTitle = "Installing files";
                // A total of 0 shows a full bar rather than an empty one.
                Progress = total > 0 ? (double)done / total : 1;
                ProgressText = $"{p.FilesDone} of {p.FilesTotal} files";
                StatusDetail = "Almost done";
                // The main button turns to INSTALLING, which can't be paused.
                Notify(nameof(MainText), nameof(MainKind), nameof(MainEnabled));
                break;
        }
    }

    // --- Launching the game ---

    private Process? FindRunningGame()
    {
        // The tracked process is checked first, which needs no scan.
        if (_game is { HasExited: false })
        {
            return _game;
        }

        // Without an installed manifest the game's program path is unknown.
        if (_inst == null || _installed == null)
        {
            return null;
        }

        string exe = _inst.FullPath(_installed.Exe);
        // Matches by name first, then by full program path ignoring case, so a same-named program
        // elsewhere doesn't count. Processes whose module can't be read are skipped.
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            try
            {
                if (string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                {
                    return process;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    private void Play()
    {
        if (_inst == null || _installed == null)
        {
            return;
        }

        // A leftover journal or a file failing the quick check stops the launch. DecideAsync, not
        // awaited, then shows repair or another state.
        if (_inst.LoadJournal() != null || _inst.QuickCheck(_installed).Count > 0)
        {
            DecideAsync();
            return;
        }

        string exe = _inst.FullPath(_installed.Exe);
        try
        {
            // The game starts directly, not through the shell, with the install folder as its
            // working directory.
            var psi = new ProcessStartInfo(exe)
                      {
                          WorkingDirectory = _inst.Root,
                          UseShellExecute = false,
                          Arguments = _settings.LaunchArgs,
                      };
            Process process = Process.Start(psi) ?? throw new InvalidOperationException("Windows didn't start the game");
            Log.Write("started " + exe + " " + _settings.LaunchArgs);
            // The launcher owns the focus at this point, so let the game take it.
            AllowSetForegroundWindow(process.Id);
            WatchGame(process);
            // Runs without being awaited, so the launcher stays responsive while it waits for the
            // game's window.
            if (_settings.OnGameStart != OnGameStart.StayOpen)
            {
                OutOfTheWayAsync(process, _settings.OnGameStart);
            }
        }
        catch (Exception ex)
        {
            Log.Write($"couldn't start the game: {ex}");
            // The retry tries to start the game again.
            ShowError(null, () =>
                            {
                                Play();
                                return Task.CompletedTask;
                            }, "The game didn't start", "Try Verify and repair files in Settings. " + ex.Message);
        }
    }

    /// <summary>Waits up to two minutes for the game's window to come up, then closes or minimises the launcher.</summary>
    private async Task OutOfTheWayAsync(Process proc, OnGameStart how)
    {
        // Polls every 500 ms for up to two minutes and gives up quietly if the game exits. A
        // timeout still steps aside after the final pause.
        var sw = Stopwatch.StartNew();
        var shown = false;
        while (sw.Elapsed < TimeSpan.FromMinutes(2))
        {
            await Task.Delay(500);
            if (proc.HasExited)
            {
                return;
            }

            if (GameInFront(proc))
            {
                shown = true;
                break;
            }
        }

        await Task.Delay(1500); // give the game a moment before stepping aside
        if (proc.HasExited)
        {
            return;
        }

        Log.Write($"game {(shown ? "window up" : "no window in front")} after {sw.Elapsed.TotalSeconds:0.0} s: launcher {(how == OnGameStart.Close ? "closes" : "minimizes")}");
        if (how == OnGameStart.Close)
        {
            CloseRequested?.Invoke();
        }
        else
        {
            MinimizeRequested?.Invoke();
        }
    }

    // --- Playing, watching and noticing ---

    private static bool GameInFront(Process proc)
    {
        // Refresh is needed because Process caches its main window handle. Only a visible main
        // window counts.
        try
        {
            proc.Refresh();
            if (proc.MainWindowHandle == IntPtr.Zero || !IsWindowVisible(proc.MainWindowHandle))
            {
                return false;
            }

            nint focus = GetForegroundWindow();
            if (focus == proc.MainWindowHandle)
            {
                return true;
            }

            // Any window of the game's process in front also counts, not just its main window.
            if (GetWindowThreadProcessId(focus, out uint pid) != 0 && (int)pid == proc.Id)
            {
                return true;
            }

            // Another program in front means the game came up and focus moved on; a minimised game, no window or our own window means it hasn't.
            return !IsIconic(proc.MainWindowHandle) && focus != IntPtr.Zero && !OwnWindow(focus);
        }
        catch
        {
            // Any failure, such as the process having gone, counts as not in front.
            return false;
        }
    }

    private static bool OwnWindow(nint w)
    {
        // True when the window belongs to this launcher's own process.
        return GetWindowThreadProcessId(w, out uint pid) != 0 && (int)pid == Environment.ProcessId;
    }

    private void WatchGame(Process proc)
    {
        _game = proc;
        proc.EnableRaisingEvents = true;
        // The handler is posted to the dispatcher before touching state. It brings the launcher
        // back and rechecks the folder, since the game may have changed or locked files.
        proc.Exited += (_, _) => Application.Current.Dispatcher.BeginInvoke(async () =>
                                                                             {
                                                                                 Log.Write("game closed");
                                                                                 _game = null;
                                                                                 RestoreRequested?.Invoke();
                                                                                 await RefreshAsync();
                                                                             });
        State = UiState.Playing;
        SetStatus("QuaroZa is running", _settings.OnGameStart == OnGameStart.Minimize ? "The launcher comes back when you close the game." : "");
        // A game already gone by this point is dropped, and a refresh is started directly.
        if (proc.HasExited)
        {
            _game = null;
            RefreshAsync();
        }
    }

    public void KillGameForTests()
    {
        try
        {
            // Kills the game's whole process tree; any failure is ignored.
            _game?.Kill(true);
        }
        catch
        {
        }
    }

    // --- managing buttons ---

    public async Task VerifyAsync() => await RunWorkAsync("repair");

    /// <summary>
    /// Returns whether the value changed. The caller's member name is used, so calling this from a
    /// property setter raises that property.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Raises the caller's name without comparing, for properties stored in settings rather than in
    /// a field.
    /// </summary>
    private void OnChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Raises each name in turn, for computed properties whose inputs changed elsewhere.
    /// </summary>
    private void Notify(params string[] names)
    {
        foreach (string n in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }

    public string StatusTitle
    {
        get => _statusTitle;
        private set
        {
            Set(ref _statusTitle, value);
        }
    }

    public string StatusDetail
    {
        get => _statusDetail;
        private set
        {
            Set(ref _statusDetail, value);
        }
    }

    public string ProgressText
    {
        get => _progressText;
        private set
        {
            Set(ref _progressText, value);
        }
    }

    /// <summary>
    /// Holds "Wear" for repair, "Flag" for errors, or "". SetStatus clears it unless told to keep
    /// it.
    /// </summary>
    public string Marker
    {
        get => _marker;
        private set
        {
            Set(ref _marker, value);
        }
    }

    // --- Uninstalling the game ---

    public async Task UninstallGameAsync()
    {
        // Needs a folder, and refuses while the game runs. The error there has no retry, so RETRY
        // falls back to a refresh.
        if (_inst == null)
        {
            return;
        }

        if (FindRunningGame() != null)
        {
            ShowError(null, null, "Close QuaroZa first", "The game is running.");
            return;
        }

        State = UiState.Busy;
        SetStatus("Uninstalling the game", "");
        Installation inst = _inst;
        try
        {
            // The uninstall runs on the thread pool, so the window keeps drawing meanwhile.
            await Task.Run(inst.Uninstall);
        }
        catch (Exception ex)
        {
            Log.Write($"uninstall failed: {ex}");
            ShowError(new PatchException(PatchErrorKind.Io, ex.Message, ex), UninstallGameAsync);
            return;
        }
        Log.Write("game uninstalled from " + inst.Root);
        // The folder is forgotten in memory and in settings, and the dialog draft goes back to the
        // default.
        _installed = null;
        _inst = null;
        _settings.InstallDir = null;
        _settings.Save();
        InstallDirDraft = AppPaths.DefaultInstallDir();
        Notify(nameof(InstalledText), nameof(InstallDirText), nameof(InstallSizeText), nameof(IsInstalled));
        // With nothing installed, DecideAsync shows NotInstalled, or an error when there is no
        // manifest.
        await DecideAsync();
    }

    // --- Moving the game ---

    public async Task MoveAsync(string picked)
    {
        if (_inst == null)
        {
            return;
        }

        if (FindRunningGame() != null)
        {
            ShowError(null, null, "Close QuaroZa first", "The game is running.");
            return;
        }

        string target = ChooseInstallRoot(picked);
        // A target equal to the current root, ignoring case, is a no-op.
        if (string.Equals(target, _inst.Root, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        State = UiState.Busy;
        SetStatus("Moving the game", target);
        var progress = new ProgressCounter();
        Installation from = _inst;
        try
        {
            // Move returns the installation at its new place; the old one is not used again.
            Installation moved = await Task.Run(() => Installation.Move(from, target, progress));
            _inst = moved;
            _settings.InstallDir = moved.Root;
            _settings.Save();
            Log.Write("moved the game to " + moved.Root);
            Notify(nameof(InstallDirText));
            // A full refresh rechecks the game at its new folder.
            await RefreshAsync();
        }
        catch (PatchException ex)
        {
            // The retry resolves the same picked folder again.
            ShowError(ex, () => MoveAsync(picked));
        }
        catch (Exception ex)
        {
            Log.Write($"move failed: {ex}");
            ShowError(new PatchException(PatchErrorKind.Io, ex.Message, ex), () => MoveAsync(picked));
        }
    }

    // --- Diagnostics ---

    public void OpenLogs() => Shell(AppPaths.LogsDir);

    public static void Shell(string target)
    {
        try
        {
            // Shell execution opens a folder or file with whatever the system associates with it.
            // A failure is only logged.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("couldn't open " + target + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Records the retry, which may be null, and switches to Error with the "Flag" marker. Without
    /// a title, the text is chosen by the error kind; a null error or an unlisted kind gets the
    /// generic message. For example, DiskFull with NeedBytes of 2 GB and FreeBytes of 1 GB names
    /// both sizes.
    /// </summary>
    private void ShowError(PatchException? e, Func<Task>? retry, string? title = null, string? detail = null)
    {
        _retry = retry;
        ShowProgress = false;
        State = UiState.Error;
        Marker = "Flag";
        if (title == null)
        {
            (title, detail) = e?.Kind switch
                              {
                                  PatchErrorKind.Network => ("Can't reach the download server", "Check your internet connection, then retry."),
                                  PatchErrorKind.Server => ("The download server had a problem", "It's on our end. Try again in a few minutes."),
                                  PatchErrorKind.Rejected => ("The update didn't pass its safety check",
                                                                          "Nothing was changed on this PC. Try again later; if it keeps happening, tell us on Discord."),
                                  PatchErrorKind.Corrupt => ("A download kept arriving damaged",
                                                                  "Nothing broken was installed. Retry; if it keeps happening, try a different connection."),
                                  PatchErrorKind.DiskFull => ("Not enough space on " + (e.Drive ?? "the drive"),
                                                             e.NeedBytes > 0
                                                                 ? $"Needs {Format.Size(e.NeedBytes)}, {Format.Size(e.FreeBytes)} free. Free some space or move the game in Settings."
                                                                 : "Free some space, then retry."),
                                  PatchErrorKind.InUse => ("A game file is in use",
                                                                 "Close QuaroZa (and anything else using its files), then retry."),
                                  _ => ("Something went wrong with the game files", "Retry. If it keeps happening, the log in Settings has the details."),
                              };
        }

        // keepMarker keeps the "Flag" set just above.
        SetStatus(title, detail ?? "", true);
    }

    /// <summary>
    /// Clears the marker by default, so a state change drops a repair or error marker.
    /// </summary>
    private void SetStatus(string title, string detail, bool keepMarker = false)
    {
        if (!keepMarker)
        {
            Marker = "";
        }

        StatusTitle = title;
        StatusDetail = detail;
    }

    private async Task RefreshNewsAsync()
    {
        // A null result keeps whatever news is already shown, such as the cached list.
        List<NewsFeed.Entry>? entries = await NewsFeed.FetchAsync(_http, _baseUrl, default);
        if (entries != null)
        {
            LoadNews(entries);
        }
    }

    /// <summary>
    /// Null when the path has no root, the drive isn't ready or the path can't be parsed. For
    /// example, "D:\Games" is looked up through "D:\".
    /// </summary>
    private static long? FreeSpace(string path)
    {
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
            return root == "" ? null : new DriveInfo(root) is { IsReady: true } d ? d.AvailableFreeSpace : null;
        }
        catch
        {
            return null;
        }
    }

    private static string DriveName(string path)
    {
        try
        {
            // For example, "C:\Games" gives "C:"; a failure gives "the drive".
            return (Path.GetPathRoot(Path.GetFullPath(path)) ?? "").TrimEnd('\\');
        }
        catch
        {
            return "the drive";
        }
    }

    /// <summary>Everything shown that depends on the state, announced again after it changes.</summary>
    private void Refreshed()
    {
        // Lists every property computed from State or from the install and manifest fields, so one
        // State change refreshes them all.
        Notify(nameof(MainText),
               nameof(MainKind),
               nameof(MainEnabled),
               nameof(CanManage),
               nameof(IsInstalled),
               nameof(InstalledText),
               nameof(AvailableText),
               nameof(InstallSizeText),
               nameof(InstalledLabel),
               nameof(AvailableLabel));
    }
}
