/*
 * Drives GamePatcher's crash recovery: an update whose contents already sit in staging is applied
 * with a crash injected after two moves, and Recover must then finish the swap, record release 2
 * and clean up.
 */
using QuaroZa.Patcher;

namespace QuaroZa.Tests;

public class PatcherTests : Fixture
{
    [Fact]
    public async Task Recover_finishes_a_swap_that_stopped_part_way()
    {
        var inst = new Installation(Path.Combine(Dir, "game"));
        inst.WriteInstalled(Release(1, Piece("Old/gone.txt", "old")));
        Write(inst, ("Old/gone.txt", "old"));
        var target = Release(2, Piece("Data/a.pak", "same"), Piece("b.pak", "same"), Piece("Data/c/d.txt", "other"));
        Directory.CreateDirectory(inst.StagingDir);
        // Both contents are staged under their hashes before planning, so the plan needs nothing
        // from the server.
        foreach (var text in new[] { "same", "other" })
        {
            // Staged files are named by content hash, so a.pak and b.pak, which share "same", use
            // one staged file.
            File.WriteAllText(Path.Combine(inst.StagingDir, Piece("", text).Sha256), text);
        }

        var pc = ReleaseFeed.PcBase(new Uri("http://127.0.0.1:9"));
        var patcher = new GamePatcher(inst, pc, new HttpClient()) { CrashAfterMoves = 2 };
        var plan = await patcher.PlanAsync(target, fullVerify: false, default);
        await Assert.ThrowsAsync<SimulatedCrashException>(() => patcher.ApplyAsync(plan, new PatchOptions(), default));
        // After the crash the installed record still names release 1.
        Assert.Equal(1, inst.LoadInstalled()!.Seq);

        Assert.True(new GamePatcher(inst, pc, new HttpClient()).Recover());
        Assert.Equal("same", File.ReadAllText(inst.FullPath("Data/a.pak")));
        Assert.Equal("same", File.ReadAllText(inst.FullPath("b.pak")));
        Assert.Equal("other", File.ReadAllText(inst.FullPath("Data/c/d.txt")));
        Assert.False(Directory.Exists(Path.Combine(inst.Root, "Old")));
        Assert.Equal(2, inst.LoadInstalled()!.Seq);
        Assert.Null(inst.LoadJournal());
        Assert.False(Directory.Exists(inst.StagingDir));
        // With the journal gone, a second Recover has nothing to finish and returns false.
        Assert.False(new GamePatcher(inst, pc, new HttpClient()).Recover());
    }
}
