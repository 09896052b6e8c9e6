/*
 * Tests NewsFeed: Visible, which picks and orders the update entries to show, SplitLead, which
 * splits a leading label off a line, and FetchAsync with the on-disk cache that LoadCached reads,
 * served by the local server from ServerFixture.
 */
using QuaroZa.Launcher;

namespace QuaroZa.Tests;

public class NewsFeedTests : ServerFixture
{
    private static NewsFeed.Entry Entry(string version, bool upcoming = false) => new() { Version = version, Upcoming = upcoming };

    /// <summary>
    /// The entries are out of order and include one upcoming entry and one unparsable version, so
    /// sorting, capping and skipping are all exercised.
    /// </summary>
    private static readonly List<NewsFeed.Entry> All =
        [Entry("1.0.0"), Entry("1.2.0"), Entry("1.1.0"), Entry("1.3.0", upcoming: true), Entry("not a version")];

    private static string[] Versions(List<NewsFeed.Entry> shown) => shown.Select(e => e.Version).ToArray();

    [Fact]
    public void Visible_caps_at_the_higher_known_version_newest_first()
    {
        // The cap is the higher of the two versions: with 1.1.0 and 1.2.0 it is 1.2.0, so 1.3.0
        // and the unreadable entry drop out.
        Assert.Equal(["1.2.0", "1.1.0", "1.0.0"], Versions(NewsFeed.Visible(All, "1.1.0", "1.2.0")));
        // A null second version leaves 1.3.0 as the cap, which shows the upcoming entry, and max:
        // 2 keeps the newest two.
        Assert.Equal(["1.3.0", "1.2.0"], Versions(NewsFeed.Visible(All, "1.3.0", null, max: 2)));
    }

    [Fact]
    public void Visible_hides_upcoming_entries_while_no_version_is_known()
        => Assert.Equal(["1.2.0", "1.1.0", "1.0.0"], Versions(NewsFeed.Visible(All, null, "garbled")));

    [Fact]
    public void SplitLead_splits_a_label_but_not_plain_prose()
    {
        Assert.Equal(("COMBAT", "Swords swing faster."), NewsFeed.SplitLead("COMBAT: Swords swing faster."));
        // Here the text before the colon is mixed case, and the line is kept whole with an empty
        // label.
        Assert.Equal(("", "Wet GIMPs: now dry."), NewsFeed.SplitLead("Wet GIMPs: now dry."));
    }

    [Fact]
    public async Task FetchAsync_caches_what_LoadCached_reads_and_a_failed_fetch_is_null()
    {
        // Init points the cache into the scratch folder, so LoadCached reads what this fetch
        // wrote.
        AppPaths.Init(Path.Combine(Dir, "data"));
        File.WriteAllText(Path.Combine(Site, "updates.json"),
            """{"updates": [{"version": "1.1.0", "title": "Spring", "new": ["MAPS: two more"]}, {"version": "1.0.0"}]}""");

        var fetched = await NewsFeed.FetchAsync(Http, Url, default);

        Assert.Equal(["1.1.0", "1.0.0"], Versions(fetched!));
        Assert.Equal(["1.1.0", "1.0.0"], Versions(NewsFeed.LoadCached()));
        Assert.Equal(["MAPS: two more"], NewsFeed.LoadCached()[0].New!);

        await Server.StopAsync();
        // Once the server is stopped the fetch returns null instead of throwing, and the cached
        // two entries stay.
        Assert.Null(await NewsFeed.FetchAsync(Http, Url, default));
        Assert.Equal(2, NewsFeed.LoadCached().Count);
    }
}
