using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Privedor.Core.Networking;

/// <summary>
/// Anclaje de confianza del relay. Compara el fingerprint SHA-256 del
/// certificado contra un valor fijado de antemano.
/// </summary>
public static class RelayTrust
{
    /// <summary>
    /// Crea un validador del servidor. Cuando <paramref name="pinnedFingerprint"/>
    /// viene, el certificado se acepta solo si su SHA-256 coincide. Si no, se exige la
    /// validación normal de certificados, salvo que <paramref name="allowInsecure"/> esté activo.
    /// </summary>
    public static RemoteCertificateValidationCallback Create(string? pinnedFingerprint, bool allowInsecure = false)
    {
        // Normalized once when the callback is built, so "aa:BB cc" and "AABBCC" pin the same
        // certificate.
        var pin = Normalize(pinnedFingerprint);
        return (_, cert, _, errors) =>
        {
            // A missing certificate is rejected even when insecure mode is allowed.
            if (cert is null) return false;
            // A pin replaces the platform's chain and name checks; only the SHA-256 match decides.
            if (pin is not null)
                return string.Equals(Fingerprint(cert), pin, StringComparison.OrdinalIgnoreCase);
            return allowInsecure || errors == SslPolicyErrors.None;
        };
    }

    /// <summary>Fingerprint SHA-256 del DER del certificado, en hexadecimal.</summary>
    public static string Fingerprint(X509Certificate certificate)
        => Convert.ToHexString(SHA256.HashData(certificate.Export(X509ContentType.Cert)));

    /// <summary>Deja solo dígitos hexadecimales, en mayúsculas; null si no hay ninguno.</summary>
    public static string? Normalize(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint)) return null;
        var hex = new string(fingerprint.Where(Uri.IsHexDigit).ToArray());
        // Input with no hex digits, such as ":: ", counts as no pin.
        return hex.Length == 0 ? null : hex.ToUpperInvariant();
    }
}
