/*
 * Thread-safe counters that download and install workers increment while a UI thread polls them.
 * ProgressCounter measures bytes and files within the current phase: Start resets the counts and
 * publishes the phase last, and Finish drops back to Idle. PatchStats only accumulates wire totals
 * for the whole update, and ToString summarises them.
 */
namespace QuaroZa.Patcher;

public enum PatchPhase { Idle, Checking, Downloading, Installing }

/// <summary>File-level progress without per-write cross-thread updates.</summary>
public sealed class ProgressCounter
{
    private long _done, _total;
    private int _filesDone, _filesTotal;
    private volatile PatchPhase _phase;
    public PatchPhase Phase => _phase;
    public long Done => Interlocked.Read(in _done);
    public long Total => Interlocked.Read(in _total);
    public int FilesDone => Volatile.Read(in _filesDone);
    public int FilesTotal => Volatile.Read(in _filesTotal);
    /// <summary>The latest word on what is happening, such as a retry.</summary>
    public string? LastNote { get; private set; }

    /// <summary>
    /// Each call zeroes Done and FilesDone, so both count within the new phase rather than across
    /// the whole update.
    /// </summary>
    public void Start(PatchPhase phase, long total, int files)
    {
        Interlocked.Exchange(ref _done, 0);
        Interlocked.Exchange(ref _total, total);
        Volatile.Write(ref _filesDone, 0);
        Volatile.Write(ref _filesTotal, files);
        _phase = phase; // last: readers see the totals before the phase flip
    }
    public void Add(long bytes) => Interlocked.Add(ref _done, bytes);
    public void FileDone() => Interlocked.Increment(ref _filesDone);
    public void Note(string text) => LastNote = text;
    public void Finish() => _phase = PatchPhase.Idle;
}

/// <summary>What actually happened on the wire.</summary>
public sealed class PatchStats
{
    /// <summary>
    /// These counters only grow, and only code inside this assembly can bump them through the
    /// internal methods; public readers get atomic snapshots.
    /// </summary>
    private long _downloaded, _resumed;
    private int _blobs, _reused, _rangeResumes, _retries;
    public long BytesDownloaded => Interlocked.Read(in _downloaded);
    public long BytesResumed => Interlocked.Read(in _resumed);
    public int BlobsDownloaded => Volatile.Read(in _blobs);
    public int BlobsReused => Volatile.Read(in _reused);
    public int RangeResumes => Volatile.Read(in _rangeResumes);
    public int Retries => Volatile.Read(in _retries);

    internal void Downloaded(long n) => Interlocked.Add(ref _downloaded, n);
    internal void Resumed(long n) => Interlocked.Add(ref _resumed, n);
    internal void Blob() => Interlocked.Increment(ref _blobs);
    internal void Reused() => Interlocked.Increment(ref _reused);
    internal void RangeResume() => Interlocked.Increment(ref _rangeResumes);
    internal void Retry() => Interlocked.Increment(ref _retries);

    /// <summary>
    /// N0 uses the current culture, so 1234567 bytes prints as "1,234,567 B" under an English
    /// culture.
    /// </summary>
    public override string ToString()
        => $"downloaded {BytesDownloaded:N0} B in {BlobsDownloaded} blobs, " +
           $"resumed {BytesResumed:N0} B ({RangeResumes} range requests), reused {BlobsReused} staged, {Retries} retries";
}
