using System.Collections.Concurrent;

namespace QuaroZa.Patcher;

/// <summary>
/// hashes.json: the sha256 of each game file as last hashed, trusted only while the file's size and last
/// write time are still the ones it was hashed at, so a plain check doesn't read the whole game.
/// </summary>
public sealed class HashCache
{
    public sealed record Entry(long Size, DateTime LastWriteUtc, string Sha256);

    private readonly string _path;
    private readonly ConcurrentDictionary<string, Entry> _entries;

    public HashCache(string path)
    {
        _path = path;
        _entries = new(Files.ReadJson<Dictionary<string, Entry>>(path) ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public string? Lookup(string rel, FileInfo info)
        => _entries.TryGetValue(rel, out var e) && e.Size == info.Length && e.LastWriteUtc == info.LastWriteTimeUtc
            ? e.Sha256 : null;

    public void Set(string rel, FileInfo info, string sha256)
        => _entries[rel] = new Entry(info.Length, info.LastWriteTimeUtc, sha256);

    public void Forget(string rel) => _entries.TryRemove(rel, out _);

    public void KeepOnly(IEnumerable<string> paths)
    {
        var keep = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        foreach (var rel in _entries.Keys.Where(k => !keep.Contains(k)))
        {
            _entries.TryRemove(rel, out _);
        }
    }

    public void Save() => Files.WriteJsonAtomic(_path, _entries);
}
