using Privedor.Core.Protocol.Session;

namespace Privedor.Core.Protocol;

/// <summary>
/// Política de permisos por defecto al conceder una sesión.
///
/// El host, al aceptar una sesión, concede por defecto input, clipboard, transferencia de ficheros y audio.
/// Esta clase hace explícito ese comportamiento por defecto en lugar de dejarlo escondido en el motor.
/// </summary>
public static class PermissionDefaults
{
    /// <summary>Permisos completos: input, clipboard, archivos y audio, sin restricciones.</summary>
    public static SessionPermissions AllAllowed() => new()
    {
        AllowInput = true,
        AllowClipboard = true,
        AllowFileTransfer = true,
        AllowAudio = true,
    };
}
