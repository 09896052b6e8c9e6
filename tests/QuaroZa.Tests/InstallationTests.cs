/*
 * Checks Installation, the object rooted at one game folder: path containment in FullPath, the
 * size-only QuickCheck, the saved hash cache, moving a whole install, and uninstalling. Each test
 * runs in the scratch folder from Fixture, builds releases from text with Release and Piece, and
 * writes real files with Write, so every assertion is made against the disk.
 */
using QuaroZa.Patcher;

namespace QuaroZa.Tests;

public class InstallationTests : Fixture
{
    [Fact]
    public void FullPath_refuses_a_path_that_leaves_the_game_folder()
    {
        var inst = new Installation(Path.Combine(Dir, "game"));
        Assert.Equal(Path.Combine(inst.Root, "Data", "a.pak"), inst.FullPath("Data/a.pak"));
        Assert.Throws<ArgumentException>(() => inst.FullPath("../game2/a.pak"));
        // Data/../../a.pak starts inside the root but its two .. steps end one level above it, so
        // it must be refused like the plain sibling path before it.
        Assert.Throws<ArgumentException>(() => inst.FullPath("Data/../../a.pak"));
        // An absolute path that lies outside the root is refused as well.
        Assert.Throws<ArgumentException>(() => inst.FullPath(Path.Combine(Dir, "a.pak")));
    }

    [Fact]
    public void QuickCheck_lists_missing_and_resized_files_without_hashing()
    {
        var inst = new Installation(Dir);
        Write(inst, ("ok.pak", "1234"), ("short.pak", "12"), ("samesize.pak", "XXXX"));
        var release = Release(1, Piece("ok.pak", "1234"), Piece("short.pak", "1234"), Piece("samesize.pak", "1234"), Piece("gone.pak", "1"));
        // Traced: ok.pak matches at 4 bytes; short.pak is 2 bytes against 4, so it is listed;
        // samesize.pak holds XXXX, also 4 bytes, and passes because no hash is computed; gone.pak
        // is absent. The expected list keeps the release's file order.
        Assert.Equal(["short.pak", "gone.pak"], inst.QuickCheck(release));
    }

    [Fact]
    public void The_hash_cache_holds_only_while_size_and_write_time_match()
    {
        var inst = new Installation(Dir);
        Write(inst, ("a.pak", "1234"));
        var file = new FileInfo(inst.FullPath("a.pak"));
        inst.Cache.Set("a.pak", file, "abc");
        inst.Cache.Save();

        var again = new Installation(Dir);
        // A fresh Installation reads the saved cache, and looking up A.PAK shows keys match
        // regardless of case.
        Assert.Equal("abc", again.Cache.Lookup("A.PAK", file));
        File.SetLastWriteTimeUtc(file.FullName, file.LastWriteTimeUtc.AddSeconds(-5));
        // The size stays the same but the write time moves back five seconds, so the stored hash
        // no longer applies; a new FileInfo is used because the old one keeps the earlier time.
        Assert.Null(again.Cache.Lookup("a.pak", new FileInfo(file.FullName)));
    }

    [Fact]
    public void Move_takes_the_game_and_its_state_along()
    {
        var from = new Installation(Path.Combine(Dir, "old"));
        Write(from, ("Data/a.pak", "1234"), ("saves/one", "x"));
        from.WriteInstalled(Release(3, Piece("Data/a.pak", "1234")));

        var progress = new ProgressCounter();
        var moved = Installation.Move(from, Path.Combine(Dir, "new", "QuaroZa"), progress);

        Assert.Equal("1234", File.ReadAllText(moved.FullPath("Data/a.pak")));
        Assert.Equal("x", File.ReadAllText(moved.FullPath("saves/one")));
        Assert.Equal(3, moved.LoadInstalled()!.Seq);
        Assert.False(Directory.Exists(from.Root));
        // FilesDone of 3 counts the two written files plus one more, and Done reaching Total shows
        // progress ends complete.
        Assert.Equal(3, progress.FilesDone);
        Assert.Equal(progress.Total, progress.Done);
    }

    [Fact]
    public void Uninstall_removes_the_release_and_state_but_keeps_the_players_files()
    {
        var inst = new Installation(Path.Combine(Dir, "game"));
        Write(inst, ("Data/Maps/a.pak", "1"), ("QuaroZa.exe", "2"), ("Screenshots/s.png", "3"));
        inst.WriteInstalled(Release(1, Piece("Data/Maps/a.pak", "1"), Piece("QuaroZa.exe", "2")));

        inst.Uninstall();
        // Only Screenshots remains: the manifest's files, their emptied folders and the state are
        // gone, while the player's file outside the manifest keeps its folder.
        Assert.Equal([Path.Combine(inst.Root, "Screenshots")], Directory.GetFileSystemEntries(inst.Root));

        File.Delete(inst.FullPath("Screenshots/s.png"));
        // With the player's file deleted there is nothing left to keep, so a second Uninstall
        // removes the root itself.
        inst.Uninstall();
        Assert.False(Directory.Exists(inst.Root));
    }
}
