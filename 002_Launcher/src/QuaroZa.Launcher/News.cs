namespace QuaroZa.Launcher;

/// <summary>One release in the news list, as the view shows it.</summary>
public sealed class NewsItem
{
    public string Version { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>"Installed", "Update" or empty.</summary>
    public string Tag { get; init; } = "";
    public bool TagIsUpdate { get; init; }
    public List<NewsSection> Sections { get; init; } = [];
}

/// <summary>New, Changed or Fixed, with its lines.</summary>
public sealed class NewsSection
{
    public string Label { get; init; } = "";
    public List<NewsLine> Lines { get; init; } = [];
}

/// <summary>A line split into its label (empty when it has none) and the rest.</summary>
public sealed class NewsLine
{
    public string Lead { get; init; } = "";
    public string Rest { get; init; } = "";
}
