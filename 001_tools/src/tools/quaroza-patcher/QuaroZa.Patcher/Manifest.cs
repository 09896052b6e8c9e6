using System.Text.Json.Serialization;

namespace QuaroZa.Patcher;

/// <summary>pc/&lt;channel&gt;.json: one release of the game, as the download server publishes it.</summary>
public sealed class ReleaseManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("channel")] public string Channel { get; set; } = "live";
    [JsonPropertyName("exe")] public string Exe { get; set; } = "";
    [JsonPropertyName("minLauncherVersion")] public string? MinLauncherVersion { get; set; }
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];

    /// <summary>What a fresh install downloads: identical files share one piece.</summary>
    [JsonIgnore]
    public long DownloadBytes => Files.GroupBy(f => f.Sha256, StringComparer.OrdinalIgnoreCase).Sum(g => g.First().CSize);

    /// <summary>What the installed game takes on disk.</summary>
    [JsonIgnore]
    public long TotalBytes => Files.Sum(f => f.Size);
}

/// <summary>One game file: its unpacked size and hash, and the piece on the server that holds it.</summary>
public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("csize")] public long CSize { get; set; }
    [JsonPropertyName("blob")] public string Blob { get; set; } = "";
    [JsonPropertyName("enc")] public string Enc { get; set; } = Encodings.Zstd;
}
