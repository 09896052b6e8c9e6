/*
 * Covers ReleasePolicy's decisions between an installed and a remote release: how they compare,
 * how many bytes an update needs, whether two releases hold the same files, and whether the
 * launcher is too old for a release.
 */
using QuaroZa.Patcher;

namespace QuaroZa.Tests;

public class ReleasePolicyTests : Fixture
{
    [Fact]
    public void Compare_goes_by_seq_and_a_channel_switch_is_an_update()
    {
        var installed = Release(5, Piece("a", "1"));
        var beta = Release(1);
        beta.Channel = "beta";
        Assert.Equal(ReleaseCompare.NotInstalled, ReleasePolicy.Compare(null, installed));
        Assert.Equal(ReleaseCompare.Same, ReleasePolicy.Compare(installed, Release(5)));
        Assert.Equal(ReleaseCompare.Newer, ReleasePolicy.Compare(installed, Release(6)));
        Assert.Equal(ReleaseCompare.Older, ReleasePolicy.Compare(installed, Release(4)));
        // beta has seq 1 against the installed 5, yet counts as Newer because its channel differs.
        Assert.Equal(ReleaseCompare.Newer, ReleasePolicy.Compare(installed, beta));
    }

    [Fact]
    public void An_update_downloads_only_content_the_installed_release_lacks_once()
    {
        var installed = Release(1, Piece("a", "1"));
        var remote = Release(2, Piece("a", "1"), Piece("b", "22"), Piece("c", "22"), Piece("d", "333"));
        // Traced: a is already installed; b and c share content "22", counted once as 2 bytes; d
        // adds 3, giving 5. From nothing, a's 1 byte makes 6.
        Assert.Equal(5, ReleasePolicy.UpdateBytes(installed, remote));
        Assert.Equal(6, ReleasePolicy.UpdateBytes(null, remote));
    }

    [Fact]
    public void Same_files_ignores_path_case_but_not_content_or_exe()
    {
        var a = Release(1, Piece("Data/x", "1"), Piece("y", "2"));
        var other = Release(2, Piece("y", "2"), Piece("DATA/X", "1"));
        // File order and path case differ, yet the releases count as the same.
        Assert.True(ReleasePolicy.SameFiles(a, other));
        other.Exe = "Other.exe";
        Assert.False(ReleasePolicy.SameFiles(a, other));
        // Same paths with different content are not the same.
        Assert.False(ReleasePolicy.SameFiles(a, Release(2, Piece("Data/x", "9"), Piece("y", "2"))));
    }

    [Fact]
    public void Launcher_is_too_old_only_below_a_readable_minimum()
    {
        var remote = Release(1);
        remote.MinLauncherVersion = "1.2.0";
        Assert.True(ReleasePolicy.LauncherTooOld(remote, new Version(1, 1, 9)));
        Assert.False(ReleasePolicy.LauncherTooOld(remote, new Version(1, 2, 0)));
        remote.MinLauncherVersion = "soon";
        // An unreadable minimum never marks the launcher too old, even at 0.1.0.
        Assert.False(ReleasePolicy.LauncherTooOld(remote, new Version(0, 1, 0)));
    }
}
