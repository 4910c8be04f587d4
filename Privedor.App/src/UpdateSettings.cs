namespace Privedor.App;

// Configuración de actualizaciones en tiempo de build.
public static class UpdateSettings
{
    /// <summary>
    /// The manifest fetched from here must be verified with ReleasePublicKey before it is trusted.
    /// </summary>
    public const string ManifestUrl = "https://downloads.example/updates/manifest.json";

    // Clave pública para verificar la firma del manifiesto de actualizaciones.
    public static readonly byte[] ReleasePublicKey = Convert.FromBase64String("DRPMzsaOE/v20H1u32QK3qLt5yHptxufE/A7Bwp70Do=");
}
