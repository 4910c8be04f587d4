/*
 * Display rows for favorites, history and devices, with a device status label derived from Online.
 */
using Privedor.Core.Accounts;

namespace Privedor.App;

internal sealed record FavoriteRow(string Name, string Id);
internal sealed record HistoryRow(string Name, string Id, string Detail);
internal sealed record DeviceRow(string Name, string Id, bool Online)
{
    /// <summary>
    /// Labels shown to the user: "En línea" when online, otherwise "Ausente".
    /// </summary>
    public string Status => Online ? "En línea" : "Ausente";
}
