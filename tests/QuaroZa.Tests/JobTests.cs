/*
 * Runs whole patcher jobs end to end against the local HTTP server from ServerFixture. Publish
 * writes files into the game folder and publishes it as a signed release, Run recovers, fetches,
 * plans and applies into the install folder, and AssertInstalledIsGame compares both trees byte
 * for byte. The tests cover a fresh install, an update, a forced full verify, pause and resume,
 * signature rejection, a stopped server and a blob that stays damaged, checking the error kind
 * each failure maps to.
 */
using System.Security.Cryptography;
using QuaroZa.Patcher;

namespace QuaroZa.Tests;

/// <summary>Each patcher job against the stand-in download server.</summary>
public class JobTests : ServerFixture
{
    [Fact]
    public async Task Install_fills_an_empty_folder()
    {
        // Two paths carry identical content and one file is empty, so the install has to handle
        // shared content and a zero-length file.
        Publish(1, ("Data/maps/a.pak", new string('a', 5000)), ("Bin/copy.pak", new string('a', 5000)),
            ("Data/empty.cfg", ""), ("QuaroZa.exe", "exe"));

        await Run();

        AssertInstalledIsGame();
        Assert.Equal(1, new Installation(InstallDir).LoadInstalled()!.Seq);
    }

    [Fact]
    public async Task Update_downloads_only_new_content_and_deletes_what_the_release_dropped()
    {
        Publish(1, ("a.pak", "one"), ("Data/b.pak", "two"), ("Data/old/c.pak", "three"));
        await Run();
        // Publish takes the whole game folder, so deleting c.pak there drops it from release 2
        // while a.pak stays unchanged in it.
        File.Delete(Path.Combine(Game, "Data/old/c.pak"));
        var release = Publish(2, ("Data/b.pak", "two, changed"), ("d.pak", "four"), ("e.pak", "four"));

        var patcher = await Run();

        AssertInstalledIsGame();
        // Only b.pak and d.pak are fetched: a.pak is unchanged and e.pak has the same content as
        // d.pak, so the byte count is the compressed sizes of those two.
        Assert.Equal(release.Files.Where(f => f.Path is "Data/b.pak" or "d.pak").Sum(f => f.CSize), patcher.Stats.BytesDownloaded);
    }

    [Fact]
    public async Task Repair_finds_same_size_damage_that_the_quick_check_trusts()
    {
        Publish(1, ("a.pak", "good bytes"), ("b.pak", "fine"));
        await Run();
        var path = Path.Combine(InstallDir, "a.pak");
        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "bad! bytes");
        // Same-length text and the restored write time leave size and timestamp as they were, so
        // nothing looks changed without hashing.
        File.SetLastWriteTimeUtc(path, written);

        // A normal run downloads no blob; only the full verify hashes the file and refetches
        // exactly one.
        Assert.Equal(0, (await Run()).Stats.BlobsDownloaded);
        Assert.Equal(1, (await Run(fullVerify: true)).Stats.BlobsDownloaded);
        AssertInstalledIsGame();
    }

    [Fact]
    public async Task Pause_keeps_what_arrived_and_the_next_run_resumes_by_range()
    {
        Directory.CreateDirectory(Game);
        // A random 1 MiB file barely compresses, and at 256 KiB per second its download takes
        // about four seconds, leaving time to pause mid-file.
        File.WriteAllBytes(Path.Combine(Game, "big.pak"), RandomNumberGenerator.GetBytes(1 << 20));
        // Publish takes the whole game folder, so big.pak is released alongside small.pak.
        Publish(1, ("small.pak", "small"));
        var slow = new PatchOptions();
        slow.Limiter.BytesPerSecond = 256 << 10;
        using var pause = new CancellationTokenSource();

        var run = Run(options: slow, ct: pause.Token);
        var staging = new Installation(InstallDir).StagingDir;
        // Waits until some .part file in staging has bytes, or the job ends first, so the cancel
        // lands after data has arrived.
        while (!run.IsCompleted && !(Directory.Exists(staging)
                 && Directory.EnumerateFiles(staging, "*.part").Any(f => new FileInfo(f).Length > 0)))
        {
            await Task.Delay(10);
        }
        pause.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        var patcher = await Run();
        // The next run continues the partial file with one range request instead of starting over.
        Assert.Equal(1, patcher.Stats.RangeResumes);
        AssertInstalledIsGame();
    }

    [Fact]
    public async Task A_manifest_no_trusted_key_signed_is_Rejected()
    {
        Publish(1, ("a.pak", "one"));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The fetch trusts only a key that did not sign the manifest, so it is Rejected.
        Assert.Equal(PatchErrorKind.Rejected, (await Assert.ThrowsAsync<PatchException>(() => Fetch(other))).Kind);

        var manifest = Path.Combine(Site, "pc", "live.json");
        // Changing the signed manifest text after signing must also be Rejected, even with the
        // right key.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("1.1.0", "9.9.9"));
        Assert.Equal(PatchErrorKind.Rejected, (await Assert.ThrowsAsync<PatchException>(() => Fetch())).Kind);
    }

    [Fact]
    public async Task Server_down_is_a_Network_failure()
    {
        Publish(1, ("a.pak", "one"));
        await Server.StopAsync();

        // With the server stopped the failure is classed as Network, not Rejected.
        Assert.Equal(PatchErrorKind.Network, (await Assert.ThrowsAsync<PatchException>(() => Fetch())).Kind);
    }

    [Fact]
    public async Task A_piece_that_keeps_arriving_damaged_is_Corrupt_and_nothing_is_placed()
    {
        var release = Publish(1, ("a.pak", "good"), ("b.pak", "fine"));
        // The blob is replaced by wrong bytes of the same length, so every download fails its
        // hash; with Attempts = 2 the job gives up as Corrupt.
        File.WriteAllText(Path.Combine(Site, "pc", release.Files[0].Blob), "gold");

        var e = await Assert.ThrowsAsync<PatchException>(() => Run(options: new PatchOptions { Attempts = 2 }));

        Assert.Equal(PatchErrorKind.Corrupt, e.Kind);
        // No installed record and neither file appears, not even b.pak, which downloaded fine.
        Assert.Null(new Installation(InstallDir).LoadInstalled());
        Assert.False(File.Exists(Path.Combine(InstallDir, "a.pak")) || File.Exists(Path.Combine(InstallDir, "b.pak")));
    }
}
