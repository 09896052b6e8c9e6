using System.Security.Cryptography;
using System.Text;
using QuaroZa.Patcher;

namespace QuaroZa.Tests;

/// <summary>A scratch folder per test, and small releases built from text.</summary>
public abstract class Fixture : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("quaroza-").FullName;

    public void Dispose() => Directory.Delete(Dir, recursive: true);

    protected static ManifestFile Piece(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        return new ManifestFile { Path = path, Size = bytes.Length, Sha256 = sha, CSize = bytes.Length, Blob = "blobs/" + sha, Enc = Encodings.None };
    }

    protected static ReleaseManifest Release(long seq, params ManifestFile[] files)
        => new() { Version = $"1.{seq}.0", Seq = seq, Exe = "QuaroZa.exe", Files = [.. files] };

    /// <summary>Puts the release's files in place with the given contents.</summary>
    protected static void Write(Installation inst, params (string Path, string Text)[] files) => Write(inst.Root, files);

    /// <summary>Writes the files, folders and all, under root.</summary>
    protected static void Write(string root, params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), text);
        }
    }
}
