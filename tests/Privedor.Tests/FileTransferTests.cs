/*
 * Runs file listing, resumable download and upload between two FileTransferService instances
 * joined by a loopback secure session, plus the refusal a host sends when file transfer is not
 * allowed. ConnectAsync gives each side its own temporary directory and its own SessionDispatcher,
 * attaches the services and starts both dispatch loops without awaiting them. Only the client-side
 * service is returned; the host side works purely by answering requests that arrive through its
 * dispatcher.
 */
using Privedor.Core.FileTransfer;
using Privedor.Core.Networking;
using Privedor.Core.Protocol.Session;

namespace Privedor.Tests;

public class FileTransferTests
{
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// When hostPermissions is null the host service gets no explicit permissions, which the first
    /// test relies on to allow transfers.
    /// </summary>
    private static async Task<(FileTransferService Client, string ClientDir, string HostDir)> ConnectAsync(SessionPermissions? hostPermissions = null)
    {
        var (c, h) = await Loopback.SessionPairAsync();
        string clientDir = TempDir(), hostDir = TempDir();
        var client = new FileTransferService(c, clientDir);
        var host = new FileTransferService(h, hostDir, hostPermissions);
        var cd = new SessionDispatcher(c);
        var hd = new SessionDispatcher(h);
        // Services are attached before the dispatchers start, so no message can arrive with no
        // handler registered for it.
        client.AttachTo(cd);
        host.AttachTo(hd);
        // The dispatch loops are left running on purpose: they run with no cancellation and end
        // only when the sessions do.
        _ = cd.RunAsync(CancellationToken.None);
        _ = hd.RunAsync(CancellationToken.None);
        return (client, clientDir, hostDir);
    }

    [Fact]
    public async Task Lists_downloads_with_resume_and_uploads()
    {
        var (client, clientDir, hostDir) = await ConnectAsync();
        var content = new byte[200_000];
        Random.Shared.NextBytes(content);
        var remote = Path.Combine(hostDir, "datos.bin");
        await File.WriteAllBytesAsync(remote, content);
        Directory.CreateDirectory(Path.Combine(hostDir, "sub"));

        // The listing is of an absolute host path; a path that does not exist comes back as an
        // IOException instead of an empty list.
        var entries = await client.RequestListAsync(hostDir);
        Assert.Contains(entries, e => e.Name == "sub" && e.IsDirectory);
        Assert.Contains(entries, e => e.Name == "datos.bin" && e.Size == content.Length);
        await Assert.ThrowsAsync<IOException>(() => client.RequestListAsync(Path.Combine(hostDir, "nada")));

        // A partial local copy is resumed: the transfer starts at its end, and the count reaches the
        // whole file.
        var local = Path.Combine(clientDir, "copia.bin");
        await File.WriteAllBytesAsync(local, content[..70_000]);
        var progress = new List<long>();
        client.ProgressChanged += (_, bytes, _) => progress.Add(bytes);
        // The first progress report is 70,000, the length of the partial local copy, not 0, so the
        // transfer must have started at the copy's end.
        var download = await client.DownloadAsync(remote, local);
        Assert.True(download.Success, download.Error);
        Assert.Equal(200_000, download.Bytes);
        Assert.Equal(70_000, progress[0]);
        Assert.Equal(content, await File.ReadAllBytesAsync(local));

        // A missing remote file shows up as a failed result, not as an exception.
        var missing = await client.DownloadAsync(Path.Combine(hostDir, "nada.bin"), Path.Combine(clientDir, "x"));
        Assert.False(missing.Success);

        // The upload goes into the host's directory under the local file's name, copia.bin.
        var upload = await client.UploadAsync(local);
        Assert.True(upload.Success, upload.Error);
        Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(hostDir, "copia.bin")));
    }

    [Fact]
    public async Task Transfers_are_refused_when_the_host_does_not_permit_them()
    {
        var (client, clientDir, hostDir) = await ConnectAsync(new SessionPermissions { AllowFileTransfer = false });
        var remote = Path.Combine(hostDir, "a.txt");
        await File.WriteAllTextAsync(remote, "hola");
        var result = await client.DownloadAsync(remote, Path.Combine(clientDir, "a.txt"));
        Assert.False(result.Success);
        // The refusal text is matched exactly, so it must stay the same on both the download
        // result and the listing exception.
        Assert.Equal("Transferencia de archivos no permitida", result.Error);
        var list = await Assert.ThrowsAsync<IOException>(() => client.RequestListAsync(hostDir));
        Assert.Equal("Transferencia de archivos no permitida", list.Message);
    }
}
