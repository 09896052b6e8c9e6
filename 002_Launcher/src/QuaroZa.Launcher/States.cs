namespace QuaroZa.Launcher;

/// <summary>What the launcher does once the game's window is up.</summary>
public enum OnGameStart { StayOpen, Minimize, Close }

/// <summary>Where the launcher stands; the main button and the status follow it. It starts out checking.</summary>
public enum UiState
{
    Checking,
    NotInstalled,
    UpdateAvailable,
    NeedsRepair,
    NeedsLauncher,
    Working,
    Paused,
    Ready,
    Playing,
    LauncherUpdating,
    Busy,
    Error,
}

/// <summary>How the main button looks: the call to act, a repair, a quiet PAUSE, or nothing to press.</summary>
public enum ButtonKind { Go, Wear, Quiet, Off }
