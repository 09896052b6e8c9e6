namespace QuaroZa.Patcher;

public enum ReleaseCompare { NotInstalled, Same, Newer, Older }

/// <summary>The rules the launcher and the update flow decide by, from nothing but two manifests.</summary>
public static class ReleasePolicy
{
    public static ReleaseCompare Compare(ReleaseManifest? installed, ReleaseManifest remote)
    {
        if (installed is null) return ReleaseCompare.NotInstalled;
        if (installed.Channel != remote.Channel) return ReleaseCompare.Newer;
        return remote.Seq > installed.Seq ? ReleaseCompare.Newer
             : remote.Seq < installed.Seq ? ReleaseCompare.Older
             : ReleaseCompare.Same;
    }

    /// <summary>What updating costs: only the files whose content the installed release did not have.</summary>
    public static long UpdateBytes(ReleaseManifest? installed, ReleaseManifest remote)
    {
        if (installed is null) return remote.DownloadBytes;
        var have = new HashSet<string>(installed.Files.Select(f => f.Sha256), StringComparer.OrdinalIgnoreCase);
        return remote.Files.Where(f => !have.Contains(f.Sha256)).GroupBy(f => f.Sha256).Sum(g => g.First().CSize);
    }

    /// <summary>Whether two releases ship the same game. Payload hashes match even when compression differs.</summary>
    public static bool SameFiles(ReleaseManifest a, ReleaseManifest b) => a.Exe == b.Exe
        && a.Files.Count == b.Files.Count
        && a.Files.Select(f => f.Path.ToLowerInvariant() + ":" + f.Sha256).Order(StringComparer.Ordinal)
            .SequenceEqual(b.Files.Select(f => f.Path.ToLowerInvariant() + ":" + f.Sha256).Order(StringComparer.Ordinal));

    /// <summary>True when this manifest needs a newer launcher than the one running.</summary>
    public static bool LauncherTooOld(ReleaseManifest remote, Version launcher)
        => Version.TryParse(remote.MinLauncherVersion, out var min) && launcher < min;
}
