// Stands in for QuaroZa's download server, which can't be had here. It publishes a game folder the
// way the server lays a release out (pc/<channel>.json, its .sig and pc/blobs/<sha256>) and serves
// that folder on loopback with Range requests. It is not the real server.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuaroZa.Patcher;
using ZstdSharp;

namespace QuaroZa.BuildServer;

public static class Program
{
    private const string Usage = """
        usage:
          BuildServer publish <game-dir> <site-dir> --version V --seq N [--channel live] [--exe NAME] [--min-launcher V] [--key FILE]
          BuildServer serve <site-dir> [--port 5080]
        """;

    public static async Task<int> Main(string[] args)
    {
        var (plain, named) = Split(args);
        try
        {
            switch (plain.FirstOrDefault())
            {
                case "publish" when plain.Count == 3 && named.ContainsKey("version") && named.ContainsKey("seq"):
                    using (var key = LoadKey(named.GetValueOrDefault("key", "release-key.pem")))
                    {
                        var release = Publish(plain[1], plain[2], named["version"], long.Parse(named["seq"]),
                            named.GetValueOrDefault("channel", "live"), named.GetValueOrDefault("exe", "QuaroZa.exe"),
                            named.GetValueOrDefault("min-launcher"), key);
                        Console.WriteLine($"published {release.Version} (seq {release.Seq}) to {release.Channel}: " +
                            $"{release.Files.Count} files, {release.TotalBytes:N0} B, {release.DownloadBytes:N0} B to download");
                    }
                    return 0;
                case "serve" when plain.Count == 2:
                    await using (var app = await StartAsync(plain[1], int.Parse(named.GetValueOrDefault("port", "5080")), Console.WriteLine))
                    {
                        Console.WriteLine($"serving {Path.GetFullPath(plain[1])} on {app.Urls.First()}/ (Ctrl+C stops)");
                        await app.WaitForShutdownAsync();
                    }
                    return 0;
            }
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException or CryptographicException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    private static (List<string> Plain, Dictionary<string, string> Named) Split(string[] args)
    {
        var plain = new List<string>();
        var named = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--") && i + 1 < args.Length)
            {
                named[args[i][2..]] = args[++i];
            }
            else
            {
                plain.Add(args[i]);
            }
        }
        return (plain, named);
    }

    /// <summary>The P-256 signing key in a PEM file; made, with FILE.pub beside it, when it isn't there.</summary>
    public static ECDsa LoadKey(string file)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(file))
        {
            key.ImportFromPem(File.ReadAllText(file));
            return key;
        }

        File.WriteAllText(file, key.ExportPkcs8PrivateKeyPem());
        var pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        File.WriteAllText(file + ".pub", pub + Environment.NewLine);
        Console.WriteLine($"made {file}; its public key, as TrustedKeys.cs holds it, is in {file}.pub:");
        Console.WriteLine(pub);
        return key;
    }

    /// <summary>
    /// Writes every distinct content of gameDir once under siteDir/pc/blobs, then the manifest and its signature.
    /// The signature goes last, so a client never sees a new manifest with pieces still missing.
    /// </summary>
    public static ReleaseManifest Publish(string gameDir, string siteDir, string version, long seq, string channel,
        string exe, string? minLauncher, ECDsa key)
    {
        var pc = Path.Combine(siteDir, "pc");
        Directory.CreateDirectory(Path.Combine(pc, "blobs"));
        var release = new ReleaseManifest { Version = version, Seq = seq, Channel = channel, Exe = exe, MinLauncherVersion = minLauncher };
        var pieces = new Dictionary<string, (long CSize, string Enc)>();
        foreach (var file in Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var sha = Files.Sha256Of(file);
            var blob = "blobs/" + sha;
            if (!pieces.TryGetValue(sha, out var piece))
            {
                piece = pieces[sha] = WriteBlob(file, Path.Combine(pc, blob));
            }
            release.Files.Add(new ManifestFile
            {
                Path = Path.GetRelativePath(gameDir, file).Replace('\\', '/'),
                Size = new FileInfo(file).Length, Sha256 = sha, CSize = piece.CSize, Blob = blob, Enc = piece.Enc,
            });
        }

        var json = Path.Combine(pc, channel + ".json");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(release, new JsonSerializerOptions { WriteIndented = true });
        Files.WriteAtomic(json, bytes);
        Files.WriteAtomic(json + ".sig", System.Text.Encoding.ASCII.GetBytes(
            Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256))));
        return release;
    }

    /// <summary>A piece is zstd when that makes it smaller, and the file's own bytes otherwise.</summary>
    private static (long CSize, string Enc) WriteBlob(string source, string blob)
    {
        var tmp = blob + ".tmp";
        using (var input = File.OpenRead(source))
        using (var output = File.Create(tmp))
        using (var zstd = new CompressionStream(output))
        {
            input.CopyTo(zstd);
        }

        long size = new FileInfo(source).Length, csize = new FileInfo(tmp).Length;
        if (csize < size)
        {
            File.Move(tmp, blob, overwrite: true);
            return (csize, Encodings.Zstd);
        }
        File.Delete(tmp);
        File.Copy(source, blob, overwrite: true);
        return (size, Encodings.None);
    }

    /// <summary>Serves siteDir on 127.0.0.1 (port 0 picks a free one; see app.Urls), logging each request.</summary>
    public static async Task<WebApplication> StartAsync(string siteDir, int port, Action<string> log)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            await next(ctx);
            var range = ctx.Request.Headers.Range.Count > 0 ? $" [{ctx.Request.Headers.Range}]" : "";
            log($"{ctx.Request.Method} {ctx.Request.Path}{range} -> {ctx.Response.StatusCode}");
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(siteDir)),
            ServeUnknownFileTypes = true,
        });
        await app.StartAsync();
        return app;
    }
}
