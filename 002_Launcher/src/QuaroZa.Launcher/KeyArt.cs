using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroZa.Patcher;

namespace QuaroZa.Launcher;

/// <summary>One key art image: a pack URI for the built-in art, a file in the art cache for the server's.</summary>
public sealed record KeyArt(string Name, Uri Source);

/// <summary>
/// The key art: what ships in the launcher, and the server's art/index.json list, kept in a local cache so the
/// next start shows it before the network answers.
/// </summary>
public static class KeyArtLibrary
{
    private sealed class Index
    {
        [JsonPropertyName("art")] public List<string> Art { get; set; } = [];
    }

    private static string CacheDir => Path.Combine(AppPaths.DataDir, "art");
    private static string IndexPath => Path.Combine(CacheDir, "index.json");

    /// <summary>The art built into the launcher; the real art isn't in this repository, so it is one placeholder.</summary>
    public static List<KeyArt> BuiltIn() =>
        [new KeyArt("placeholder", new Uri("pack://application:,,,/Assets/keyart-placeholder.png"))];

    /// <summary>The server's last list, as far as the cache holds its images.</summary>
    public static List<KeyArt> Cached() => Local(Files.ReadJson<Index>(IndexPath)?.Art ?? []);

    /// <summary>Fetches what the cache lacks, drops what the list no longer names and keeps the list; null when the server can't be reached.</summary>
    public static async Task<List<KeyArt>?> SyncAsync(HttpClient http, Uri baseUrl)
    {
        var artBase = new Uri(ReleaseFeed.EnsureSlash(baseUrl), "art/");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var index = JsonSerializer.Deserialize<Index>(await http.GetByteArrayAsync(new Uri(artBase, "index.json"), cts.Token))
                ?? new Index();
            var names = index.Art.Select(Path.GetFileName).OfType<string>().Where(n => n != "").Distinct().ToList();
            Directory.CreateDirectory(CacheDir);
            foreach (var name in names.Where(n => !File.Exists(Path.Combine(CacheDir, n))))
            {
                Files.WriteAtomic(Path.Combine(CacheDir, name), await http.GetByteArrayAsync(new Uri(artBase, name), cts.Token));
            }
            foreach (var stale in Directory.EnumerateFiles(CacheDir).Where(f => !names.Contains(Path.GetFileName(f)) && f != IndexPath))
            {
                Files.TryDelete(stale);
            }
            Files.WriteJsonAtomic(IndexPath, new Index { Art = names });
            return Local(names);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException or JsonException)
        {
            Log.Write("art: " + e.Message);
            return null;
        }
    }

    private static List<KeyArt> Local(List<string> names) => names
        .Select(n => Path.Combine(CacheDir, Path.GetFileName(n)))
        .Where(File.Exists)
        .Select(p => new KeyArt(Path.GetFileName(p), new Uri(p)))
        .ToList();
}
