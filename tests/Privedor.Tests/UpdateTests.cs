/*
 * Tests the update path against a small loopback HTTP server that serves byte bodies by path. The
 * signed manifest is fetched and parsed, the package is downloaded and checked against the
 * manifest's SHA-256 and its Ed25519 signature, and the pending file is swapped over the
 * application. The signature is made over the raw hash bytes, not over the package. The second
 * test covers a wrong hash, a bad signature, an incomplete manifest and numeric version
 * comparison.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;
using Privedor.Core.Update;

namespace Privedor.Tests;

public class UpdateTests
{
    /// <summary>Serves fixed bodies by path on loopback HTTP.</summary>
    private static (string BaseUrl, HttpListener Listener) Serve(Dictionary<string, byte[]> files)
    {
        // Binding to port 0 gets a free port from the OS. The port is released at once so the
        // HttpListener can claim it for the prefix.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Each request is answered from the dictionary as it stands at that moment, so entries
            // added after Serve returns are still served. An unknown path gets a 404 with no body.
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                if (files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                    await ctx.Response.OutputStream.WriteAsync(body);
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        return (url, listener);
    }

    [Fact]
    public async Task Manifest_is_fetched_checked_downloaded_and_swapped_in()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var package = Encoding.UTF8.GetBytes("nueva version");
        var sha = Convert.ToHexString(SHA256.HashData(package));
        // The signature covers the 32 hash bytes that come from decoding the hex string.
        var signature = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key, Convert.FromHexString(sha)));
        var files = new Dictionary<string, byte[]> { ["/app.bin"] = package };
        var (url, listener) = Serve(files);
        using var _ = listener;
        // The manifest is added only after Serve has returned, because its package URL needs the
        // port that was picked.
        files["/manifest.json"] = Encoding.UTF8.GetBytes(
            $$"""{"version":"2.0.0","url":"{{url}}app.bin","sha256":"{{sha}}","signature":"{{signature}}"}""");

        var manifest = await UpdateService.FetchManifestAsync(url + "manifest.json");
        Assert.NotNull(manifest);
        Assert.True(UpdateService.IsNewer(manifest.Version, "1.9.9"));
        Assert.True(UpdateService.VerifySignature(publicKey, manifest.Sha256, manifest.Signature));
        // A 404 produces null instead of an exception.
        Assert.Null(await UpdateService.FetchManifestAsync(url + "missing.json"));

        // The test never creates this folder. Since a file is later written into it directly,
        // DownloadAndVerifyAsync must create it.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The pending file sits in the same folder as the application file "Privedor", so
        // ApplyPendingSwap(app) can find it there.
        var pending = Path.Combine(dir, "Privedor.upd.exe");
        Assert.True(await UpdateService.DownloadAndVerifyAsync(manifest, pending, publicKey));
        Assert.Equal(package, await File.ReadAllBytesAsync(pending));

        var app = Path.Combine(dir, "Privedor");
        await File.WriteAllTextAsync(app, "vieja");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // After the swap, the application holds the package bytes and keeps its user-execute bit,
        // and the pending file is gone. A second call therefore finds nothing and returns None.
        Assert.Equal(UpdateService.UpdateApplyResult.Applied, UpdateService.ApplyPendingSwap(app));
        Assert.Equal(package, await File.ReadAllBytesAsync(app));
        Assert.True(File.GetUnixFileMode(app).HasFlag(UnixFileMode.UserExecute));
        Assert.False(File.Exists(pending));
        Assert.Equal(UpdateService.UpdateApplyResult.None, UpdateService.ApplyPendingSwap(app));
    }

    [Fact]
    public async Task Bad_signature_or_hash_is_discarded_and_versions_compare_numerically()
    {
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        var files = new Dictionary<string, byte[]> { ["/app.bin"] = [1, 2, 3] };
        var (url, listener) = Serve(files);
        using var _ = listener;
        // This is the hash of a single byte 9, not of the served [1, 2, 3]. The signature over it
        // is valid, so the download can only be rejected by the hash check.
        var wrongSha = Convert.ToHexString(SHA256.HashData(new byte[] { 9 }));
        var signed = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key, Convert.FromHexString(wrongSha)));
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "u.bin");

        Assert.False(await UpdateService.DownloadAndVerifyAsync(new UpdateManifest("2.0", url + "app.bin", wrongSha, signed), target, publicKey));
        // A rejected download leaves neither the target nor its ".part" file behind.
        Assert.False(File.Exists(target) || File.Exists(target + ".part"));
        Assert.False(UpdateService.VerifySignature(publicKey, wrongSha, Convert.ToBase64String(new byte[64])));
        // A manifest with only a version fails to parse and gives null.
        Assert.Null(UpdateManifest.Parse("""{"version":"1"}"""));
        // The parts are compared as numbers: 10 > 9, while a plain string comparison would put
        // "1.10.0" first.
        Assert.True(UpdateService.IsNewer("1.10.0", "1.9.0"));
        Assert.False(UpdateService.IsNewer("1.0.0", "1.0.0"));
        // A version with a non-numeric part is never counted as newer.
        Assert.False(UpdateService.IsNewer("v2", "1.0"));
    }
}
