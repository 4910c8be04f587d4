using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace Privedor.Core.Update;

/// <summary>
/// Descarga un manifest de actualización, verifica su integridad (SHA-256) y su autenticidad (firma Ed25519 con la clave pública indicada)
/// y aplica la actualización pendiente.
/// </summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256, string Signature)
{
    /// <summary>
    /// Returns null for malformed JSON or any missing property. A JSON null value becomes an empty
    /// string.
    /// </summary>
    public static UpdateManifest? Parse(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            return new UpdateManifest(
                root.GetProperty("version").GetString() ?? string.Empty,
                root.GetProperty("url").GetString() ?? string.Empty,
                root.GetProperty("sha256").GetString() ?? string.Empty,
                root.GetProperty("signature").GetString() ?? string.Empty);
        }
        catch
        {
            return null;
        }
    }
}

public static class UpdateService
{
    /// <summary>
    /// The manifest client gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Downloads have no client timeout, so only the cancellation token can stop a slow transfer.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    public enum UpdateApplyResult
    {
        None = 0,
        Applied = 1,
        NeedsElevation = 2,
    }

    /// <summary>
    /// The catch has no filter, so HTTP errors, parse errors and cancellation all come back as null
    /// rather than throwing.
    /// </summary>
    public static async Task<UpdateManifest?> FetchManifestAsync(string manifestUrl, CancellationToken ct = default)
    {
        try
        {
            var json = await Http.GetStringAsync(manifestUrl, ct);
            return UpdateManifest.Parse(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Verifica la firma Ed25519 del payload SHA-256 con la clave pública dada.</summary>
    public static bool VerifySignature(byte[] publicKey, string sha256Hex, string signatureBase64)
    {
        try
        {
            // The signed payload is the raw hash bytes decoded from hex, not the file. The file is
            // tied to the signature only through FileMatches using the same hash. Malformed hex,
            // base64 or key bytes return false.
            var payload = Convert.FromHexString(sha256Hex);
            var signature = Convert.FromBase64String(signatureBase64);
            var key = PublicKey.Import(SignatureAlgorithm.Ed25519, publicKey, KeyBlobFormat.RawPublicKey);
            return SignatureAlgorithm.Ed25519.Verify(key, payload, signature);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>true si <paramref name="candidate"/> es mayor que <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        // A version that fails to parse, such as "v1.2" or "3", is never treated as newer.
        if (!Version.TryParse(candidate, out var candidateVersion) || !Version.TryParse(current, out var currentVersion))
        {
            return false;
        }

        return candidateVersion > currentVersion;
    }

    /// <summary>Comprueba el hash del archivo descargado contra el SHA-256 del manifest.</summary>
    public static bool FileMatches(string path, string sha256Hex)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            using var stream = File.OpenRead(path);
            // ToHexString yields uppercase hex, so the comparison ignores case.
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(hash, sha256Hex, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Verifica la firma del manifest, descarga el archivo a un temporal ".part", comprueba su SHA-256
    /// y lo mueve a <paramref name="destinationPath"/>. Devuelve false ante cualquier fallo.
    /// </summary>
    public static async Task<bool> DownloadAndVerifyAsync(UpdateManifest manifest, string destinationPath, byte[] publicKey, CancellationToken ct = default)
    {
        // The signature is checked before any network access, so a manifest that fails it never
        // causes a download.
        if (!VerifySignature(publicKey, manifest.Sha256, manifest.Signature))
        {
            return false;
        }

        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing to ".part" keeps a partial download away from destinationPath.
        var tempPath = destinationPath + ".part";
        try
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory.
            using (var response = await DownloadHttp.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(tempPath);
                await source.CopyToAsync(target, ct);
            }

            // The using block above has already closed the target file, so the hash covers fully
            // flushed contents.
            if (!FileMatches(tempPath, manifest.Sha256))
            {
                return false;
            }

            // After the move the ".part" file is gone, so the finally block finds nothing to
            // delete.
            File.Move(tempPath, destinationPath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every path, including a hash mismatch and a thrown exception.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Limpieza del temporal sin garantías.
            }
        }
    }

    /// <summary>Carpeta donde se dejan las actualizaciones descargadas.</summary>
    public static string UpdatesDirectory()
    {
        var baseDirectory = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(baseDirectory, "Privedor", "updates");
    }

    public static string PendingUpdatePath() => Path.Combine(UpdatesDirectory(), "Privedor.upd.exe");

    /// <summary>
    /// Sustituye el ejecutable por la actualización pendiente (en la carpeta de actualizaciones o junto a la aplicación).
    /// </summary>
    public static UpdateApplyResult ApplyPendingSwap(string applicationPath)
    {
        try
        {
            if (!File.Exists(applicationPath))
            {
                return UpdateApplyResult.None;
            }

            var pendingPath = PendingUpdatePath();
            if (!File.Exists(pendingPath))
            {
                // If nothing is pending in the updates folder, a file next to the application is
                // used.
                var besideApplication = Path.Combine(Path.GetDirectoryName(applicationPath) ?? ".", "Privedor.upd.exe");
                if (!File.Exists(besideApplication))
                {
                    return UpdateApplyResult.None;
                }

                pendingPath = besideApplication;
            }

            // The update takes the program's Unix file mode, so it stays executable.
            var mode = OperatingSystem.IsWindows() ? default : File.GetUnixFileMode(applicationPath);
            try
            {
                // No backup file is kept. If Replace throws, Move with overwrite is tried. If that
                // throws too, the outer catches map it to a result.
                File.Replace(pendingPath, applicationPath, null, ignoreMetadataErrors: true);
            }
            catch
            {
                File.Move(pendingPath, applicationPath, overwrite: true);
            }
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(applicationPath, mode);

            return UpdateApplyResult.Applied;
        }
        catch (UnauthorizedAccessException)
        {
            return UpdateApplyResult.NeedsElevation;
        }
        catch
        {
            return UpdateApplyResult.None;
        }
    }
}
