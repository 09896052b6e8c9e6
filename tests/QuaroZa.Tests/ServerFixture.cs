using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using QuaroZa.Patcher;

namespace QuaroZa.Tests;

/// <summary>
/// A game folder that the stand-in download server publishes and serves on a free loopback port, and an
/// install folder that the patcher moves to it the way the launcher does.
/// </summary>
public abstract class ServerFixture : Fixture, IAsyncLifetime
{
    protected readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    protected readonly HttpClient Http = GamePatcher.CreateHttpClient("QuaroZa.Tests");
    protected WebApplication Server = null!;
    protected Uri Url = null!;

    protected string Game => Path.Combine(Dir, "game");
    protected string Site => Path.Combine(Dir, "site");
    protected string InstallDir => Path.Combine(Dir, "install");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Site);
        Server = await BuildServer.Program.StartAsync(Site, 0, _ => { });
        Url = new Uri(Server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        Key.Dispose();
        await Server.DisposeAsync();
    }

    /// <summary>Writes these files into the game folder, then publishes the folder as release 1.seq.0.</summary>
    protected ReleaseManifest Publish(long seq, params (string Path, string Text)[] files)
    {
        Write(Game, files);
        return BuildServer.Program.Publish(Game, Site, $"1.{seq}.0", seq, "live", "QuaroZa.exe", null, Key);
    }

    protected Task<ReleaseManifest> Fetch(ECDsa? key = null) => ReleaseFeed.FetchAsync(Http, Url,
        [new TrustedKey(Convert.ToBase64String((key ?? Key).ExportSubjectPublicKeyInfo()), "test key")], default, "live");

    /// <summary>One job as the launcher runs it: recover, fetch the release, plan, apply.</summary>
    protected async Task<GamePatcher> Run(bool fullVerify = false, PatchOptions? options = null, CancellationToken ct = default)
    {
        var patcher = new GamePatcher(new Installation(InstallDir), ReleaseFeed.PcBase(Url), Http);
        patcher.Recover();
        var plan = await patcher.PlanAsync(await Fetch(), fullVerify, ct);
        await patcher.ApplyAsync(plan, options ?? new PatchOptions(), ct);
        return patcher;
    }

    /// <summary>The install folder holds the game folder's files, byte for byte, and no others.</summary>
    protected void AssertInstalledIsGame()
    {
        static string[] Listed(string root) => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f)).Where(p => !p.StartsWith(".launcher")).Order().ToArray();
        Assert.Equal(Listed(Game), Listed(InstallDir));
        foreach (var rel in Listed(Game))
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(Game, rel)), File.ReadAllBytes(Path.Combine(InstallDir, rel)));
        }
    }
}
