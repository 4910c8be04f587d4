using System.IO;
using System.Text.Json;

namespace Privedor.App;

/// <summary>Paramètres persistés (fichier JSON).</summary>
sealed class AppSettings
{
    public string Password { get; set; } = string.Empty;          // mot de passe pour être contrôlé
    public string HostPassword { get; set; } = string.Empty;      // mot de passe pour contrôler les autres
    public bool AutoHost { get; set; } = true;                    // se met automatiquement en ligne au démarrage
    public bool AllowRemoteUnlock { get; set; } = false;          // autorise la déconnexion depuis un poste distant (décidé ici, pas depuis le pair)
    public bool AllowAllConnections { get; set; } = false;        // accepte n'importe quel poste (exclut le bureau bloqué)
    public string LastRemoteId { get; set; } = string.Empty;      // dernier ID pair, pré-rempli au démarrage
    public string HostDeviceName { get; set; } = string.Empty;    // nom du host annoncé aux pairs

    public static AppSettings Load(string file)
    {
        // Any read or parse failure, such as malformed JSON or an unreadable file, falls back to
        // default settings rather than throwing.
        try
        {
            if (File.Exists(file))
            {
                // A file containing the JSON literal null deserializes to null, so defaults are
                // returned instead of a null instance.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file)) ?? new AppSettings();
            }
        }
        catch
        {
        }

        return new AppSettings();
    }

    public void Save(string file)
    {
        // Write failures are swallowed; the caller cannot tell whether the settings were
        // persisted.
        try
        {
            var dir = Path.GetDirectoryName(file);
            // A bare file name has no directory part, so there is nothing to create.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(file, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}
