namespace QuaroZa.Patcher;

/// <summary>
/// One game folder and the launcher's state kept inside it, under .launcher/: the installed release,
/// the download and the swap in progress, the hash cache and the staged pieces.
/// </summary>
public sealed class Installation
{
    private const string StateFolder = ".launcher";

    public Installation(string root)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Cache = new HashCache(StatePath("hashes.json"));
    }

    public string Root { get; }
    public string StateDir => Path.Combine(Root, StateFolder);
    public string StagingDir => Path.Combine(StateDir, "staging");
    public HashCache Cache { get; }

    private string StatePath(string name) => Path.Combine(StateDir, name);

    /// <summary>The full path of a release path; a path that would leave the game folder is refused.</summary>
    public string FullPath(string rel)
    {
        var full = Path.GetFullPath(Path.Combine(Root, rel));
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"{rel} is outside the game folder", nameof(rel));
        }
        return full;
    }

    public ReleaseManifest? LoadInstalled() => Files.ReadJson<ReleaseManifest>(StatePath("installed.json"));
    public void WriteInstalled(ReleaseManifest manifest) => Files.WriteJsonAtomic(StatePath("installed.json"), manifest);

    public Journal? LoadJournal() => Files.ReadJson<Journal>(StatePath("journal.json"));
    public void WriteJournal(Journal journal) => Files.WriteJsonAtomic(StatePath("journal.json"), journal);
    public void DeleteJournal() => Files.TryDelete(StatePath("journal.json"));

    public PendingInfo? LoadPending() => Files.ReadJson<PendingInfo>(StatePath("pending.json"));
    public void WritePending(PendingInfo pending) => Files.WriteJsonAtomic(StatePath("pending.json"), pending);
    public void ClearPending() => Files.TryDelete(StatePath("pending.json"));

    public void EnsureStateDir() => Directory.CreateDirectory(StateDir);

    public void CleanStaging()
    {
        if (Directory.Exists(StagingDir))
        {
            Directory.Delete(StagingDir, recursive: true);
        }
    }

    /// <summary>Download bytes of this release already on disk: whole staged pieces and partial ones.</summary>
    public long StagedBytes(ReleaseManifest manifest)
    {
        long total = 0;
        foreach (var f in manifest.Files.DistinctBy(f => f.Sha256, StringComparer.OrdinalIgnoreCase))
        {
            var staged = new FileInfo(Path.Combine(StagingDir, f.Sha256));
            var part = new FileInfo(staged.FullName + ".part");
            total += staged.Exists && staged.Length == f.Size ? f.CSize
                   : part.Exists ? Math.Min(part.Length, f.CSize) : 0;
        }
        return total;
    }

    /// <summary>Paths of the release's files that are missing or of the wrong size; nothing is hashed.</summary>
    public List<string> QuickCheck(ReleaseManifest manifest)
        => manifest.Files.Where(f => new FileInfo(FullPath(f.Path)) is var info && (!info.Exists || info.Length != f.Size))
            .Select(f => f.Path).ToList();

    /// <summary>
    /// Removes the installed release's files and the launcher's state, then the folders left empty and the
    /// game folder itself once nothing else is in it. Files the player put there stay.
    /// </summary>
    public void Uninstall()
    {
        foreach (var f in LoadInstalled()?.Files ?? [])
        {
            try { Files.TryDelete(FullPath(f.Path)); } catch (ArgumentException) { }
        }
        if (Directory.Exists(StateDir))
        {
            Directory.Delete(StateDir, recursive: true);
        }
        DeleteIfEmpty(Root);
    }

    /// <summary>Removes the empty folders under root, then root itself if nothing is left in it.</summary>
    private static void DeleteIfEmpty(string root)
    {
        if (!Directory.Exists(root)) return;
        // Deepest first, so a folder whose only content was empty folders goes too.
        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            Files.PruneEmptyDirs(dir, root);
        }
        if (!Directory.EnumerateFileSystemEntries(root).Any())
        {
            Directory.Delete(root);
        }
    }

    /// <summary>
    /// Moves everything in the game folder, game files and .launcher alike, to target, and hands back the
    /// installation there. Works across drives, file by file; bytes and files are reported to progress.
    /// </summary>
    public static Installation Move(Installation from, string target, ProgressCounter progress)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        var files = new DirectoryInfo(from.Root).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        progress.Start(PatchPhase.Installing, files.Sum(f => f.Length), files.Count);
        foreach (var file in files)
        {
            var dst = Path.Combine(root, Path.GetRelativePath(from.Root, file.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            GamePatcher.Retry(dst, () => File.Move(file.FullName, dst, overwrite: true));
            progress.Add(file.Length);
            progress.FileDone();
        }
        DeleteIfEmpty(from.Root);
        progress.Finish();
        return new Installation(root); // reads the state that came along
    }
}
