using System.Text.Json;

namespace Privedor.App;

// Almacén simple de device_ids de confianza. Persistido en
// %APPDATA%\Privedor\trusted.json. Cuando un dispositivo está en la lista, las
// solicitudes de sesión entrante se aceptan automáticamente sin preguntar al usuario.
internal sealed class TrustedDevices
{
    private readonly string _file;
    /// <summary>
    /// Matching is ordinal, so ids that differ only in letter case are different devices.
    /// </summary>
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);

    public TrustedDevices(string file)
    {
        _file = file;
        Load();
    }

    public IReadOnlyCollection<string> Ids => _ids;

    public bool Contains(string deviceId) => _ids.Contains(deviceId);

    public void Add(string deviceId)
    {
        // The file is written only when the set actually changes, so adding a duplicate costs
        // nothing.
        if (_ids.Add(deviceId)) Save();
    }

    public void Remove(string deviceId)
    {
        if (_ids.Remove(deviceId)) Save();
    }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Ids are sorted so that the same set always produces the same file.
            File.WriteAllText(_file, JsonSerializer.Serialize(_ids.OrderBy(id => id),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // En disco de solo lectura (p.ej. ejecución portable) ignoramos.
        }
    }

    /// <summary>
    /// A missing file, a JSON null or an unreadable file all leave the set empty. Any id that is
    /// present is then trusted automatically.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_file)) return;
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_file));
            if (list is null) return;
            foreach (var id in list) _ids.Add(id);
        }
        catch
        {
            // Archivo corrupto -> lista vacía.
        }
    }
}
