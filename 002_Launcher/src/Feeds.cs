using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroZa.Patcher;

namespace QuaroZa.Launcher;

/// updates.json: the release notes the site serves, newest first; the last good copy is
/// cached locally.
public sealed class NewsFeed
{
    public sealed class Entry
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("upcoming")] public bool Upcoming { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("new")] public List<string>? New { get; set; }
        [JsonPropertyName("changed")] public List<string>? Changed { get; set; }
        [JsonPropertyName("fixed")] public List<string>? Fixed { get; set; }
    }

    sealed class FileShape
    {
        [JsonPropertyName("updates")] public List<Entry>? Updates { get; set; }
    }

    public static List<Entry> LoadCached()
    {
        try { return Parse(File.ReadAllBytes(AppPaths.NewsCache)); }
        catch { return []; }
    }

    public static async Task<List<Entry>?> FetchAsync(HttpClient http, Uri baseUrl, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(ReleaseFeed.EnsureSlash(baseUrl), "updates.json"));
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using var resp = await http.SendAsync(req, cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            var list = Parse(bytes);
            if (list.Count > 0) Files.WriteAtomic(AppPaths.NewsCache, bytes);
            return list;
        }
        catch (Exception e) { Log.Write("news: " + e.Message); return null; }
    }

    static List<Entry> Parse(byte[] bytes)
        => JsonSerializer.Deserialize<FileShape>(bytes)?.Updates ?? [];

    /// What the page shows: entries up to the higher of the available and the installed version,
    /// newest first. With neither version known, upcoming entries stay hidden.
    public static List<Entry> Visible(List<Entry> all, string? available, string? installed, int max = 6)
    {
        Version? cap = null;
        foreach (var s in new[] { available, installed })
            if (Version.TryParse(s, out var v) && (cap is null || v > cap)) cap = v;
        return all
            .Where(e => Version.TryParse(e.Version, out var v) && (cap is not null ? v <= cap : !e.Upcoming))
            .OrderByDescending(e => Version.Parse(e.Version))
            .Take(max).ToList();
    }

    /// If the line leads with a label ("Combat: ..."), split it off; otherwise there's
    /// no label and the item renders as a plain bullet. An emoji prefix is fine; plain prose like
    /// "Wet GIMPs: ..." is not, because it contains lowercase letters.
    public static (string Label, string Text) SplitLead(string line)
    {
        var m = System.Text.RegularExpressions.Regex.Match(line.Trim(), @"^([^a-z:]{2,60}?):\s+(.+)$", System.Text.RegularExpressions.RegexOptions.Singleline);
        return m.Success && m.Groups[1].Value.Any(char.IsLetter)
            ? (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim())
            : ("", line.Trim());
    }
}
