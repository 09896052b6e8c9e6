namespace QuaroZa.Patcher;

/// <summary>journal.json: the swap in progress, enough for <see cref="GamePatcher.Recover"/> to finish it.</summary>
public sealed class Journal
{
    public ReleaseManifest Target { get; set; } = new();
    public List<JournalOp> Ops { get; set; } = [];
    public List<string> Deletes { get; set; } = [];
}

/// <summary>One file to place from the staged piece named by its hash.</summary>
public sealed class JournalOp
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>pending.json: the download in progress, so a later start can offer to resume it.</summary>
public sealed class PendingInfo
{
    public long Seq { get; set; }
    public string Version { get; set; } = "";
    public string Kind { get; set; } = "";
}
