using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuaroZa.Patcher;

/// <summary>A public key (base64 SubjectPublicKeyInfo, ECDSA P-256) allowed to sign releases.</summary>
public sealed record TrustedKey(string PublicKey, string Name);

/// <summary>Where the download server keeps things, and the signed release manifest it publishes.</summary>
public static class ReleaseFeed
{
    public static Uri EnsureSlash(Uri baseUrl)
        => baseUrl.AbsoluteUri.EndsWith('/') ? baseUrl : new Uri(baseUrl.AbsoluteUri + "/");

    /// <summary>The folder the manifests and pieces live in.</summary>
    public static Uri PcBase(Uri baseUrl) => new(EnsureSlash(baseUrl), "pc/");

    /// <summary>
    /// Fetches pc/&lt;channel&gt;.json and its signature. Only a manifest that one of the keys signed comes
    /// back; every failure is a <see cref="PatchException"/>.
    /// </summary>
    public static async Task<ReleaseManifest> FetchAsync(HttpClient http, Uri baseUrl, IReadOnlyList<TrustedKey> keys,
        CancellationToken ct, string channel)
    {
        var url = new Uri(PcBase(baseUrl), channel + ".json");
        var bytes = await GetAsync(http, url, ct).ConfigureAwait(false);
        // The signature sits next to the manifest as pc/<channel>.json.sig.
        var sigText = await GetAsync(http, new Uri(url.AbsoluteUri + ".sig"), ct).ConfigureAwait(false);

        byte[] sig;
        // Malformed base64 becomes an empty signature, which no key verifies, so it ends in
        // Rejected rather than a FormatException.
        try { sig = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(sigText).Trim()); }
        catch (FormatException) { sig = []; }
        // Any listed key is accepted; the order of keys only decides which name gets reported.
        var signer = keys.FirstOrDefault(k => Verifies(k, bytes, sig))
            ?? throw new PatchException(PatchErrorKind.Rejected, $"The {channel} release isn't signed by a trusted key");

        try
        {
            // The parsed bytes are exactly the ones whose signature was checked.
            return JsonSerializer.Deserialize<ReleaseManifest>(bytes)
                ?? throw new JsonException("empty manifest");
        }
        catch (JsonException e)
        {
            throw new PatchException(PatchErrorKind.Rejected, $"The {channel} release signed by {signer.Name} isn't a manifest", e);
        }
    }

    private static bool Verifies(TrustedKey key, byte[] data, byte[] sig)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return false; // a key that won't load verifies nothing
        }
    }

    private static async Task<byte[]> GetAsync(HttpClient http, Uri url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true }; // a stale copy won't match its signature
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 15 s deadline covers both the request and reading the body.
        cts.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            using var resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new PatchException(PatchErrorKind.Server, $"The download server answered {(int)resp.StatusCode} for {url.AbsolutePath}");
            }
            return await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new PatchException(PatchErrorKind.Network, "The download server didn't answer", e);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new PatchException(PatchErrorKind.Network, "Can't reach the download server: " + e.Message, e);
        }
    }
}
