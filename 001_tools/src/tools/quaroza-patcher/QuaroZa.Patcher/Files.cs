using System.Security.Cryptography;
using System.Text.Json;

namespace QuaroZa.Patcher;

/// <summary>File plumbing the whole patcher shares, so that each failure meaning lives in exactly one place.</summary>
public static class Files
{
    /// <summary>HRESULTs of a file that another process holds open or locked.</summary>
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);
    private const int DiskFull = unchecked((int)0x80070070);
    private const int DiskFullFile = unchecked((int)0x80070027);

    /// <summary>Temp + flush + move. A crash mid-write leaves the old file in place.</summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            f.Write(bytes);
            f.Flush(flushToDisk: true); // the rename below must not be able to outrun the data it points at
        }
        File.Move(tmp, path, overwrite: true);
    }

    public static void WriteJsonAtomic<T>(string path, T value) => WriteAtomic(path,
        JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>A file that is not there — or is not whole JSON — has nothing inside it to hand you.</summary>
    public static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) : null; }
        catch (JsonException) { return null; } // a truncated state file is absence, not a user concern
    }

    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Streams a file through SHA-256.</summary>
    public static string Sha256Of(string path, Action<long>? onBytes = null, CancellationToken ct = default)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            int n;
            while ((n = f.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                sha.AppendData(buf, 0, n);
                onBytes?.Invoke(n);
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buf); }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    public static bool IsDiskFull(Exception e) => e is IOException io && io.HResult is DiskFull or DiskFullFile;
    public static bool IsLocked(Exception e) => e is IOException io && io.HResult is SharingViolation or LockViolation;

    /// <summary>Removes empty folders from dir upwards, stopping before root.</summary>
    public static void PruneEmptyDirs(string dir, string root)
    {
        var bound = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        for (var d = new DirectoryInfo(dir); d is not null
             && d.FullName.Length > bound.Length && d.FullName.StartsWith(bound, StringComparison.OrdinalIgnoreCase); d = d.Parent)
        {
            try
            {
                if (!d.Exists) continue;
                if (d.EnumerateFileSystemInfos().Any()) break;
                d.Delete();
            }
            catch (IOException) { break; }
            catch (UnauthorizedAccessException) { break; }
        }
    }
}
