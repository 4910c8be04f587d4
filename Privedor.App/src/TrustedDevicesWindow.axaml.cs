/*
 * Lists the trusted device ids and removes the selected one through TrustedDevices, which saves
 * the file, then rebuilds the list from its ids.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Privedor.App;

public partial class TrustedDevicesWindow : Window
{
    private readonly TrustedDevices _trusted;

    /// <summary>
    /// Loads the store from Privedor\trusted.json under the user's application-data folder.
    /// </summary>
    public TrustedDevicesWindow()
        : this(new TrustedDevices(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privedor", "trusted.json")))
    {
    }

    internal TrustedDevicesWindow(TrustedDevices trusted)
    {
        InitializeComponent();
        _trusted = trusted;
        Refresh();

        RemoveButton.Click += (_, _) => RemoveSelected();
        CloseButton.Click += (_, _) => Close();
    }

    private void Refresh()
    {
        DevicesList.Items.Clear();
        foreach (var id in _trusted.Ids)
            DevicesList.Items.Add(id);
    }

    private void RemoveSelected()
    {
        if (DevicesList.SelectedItem is string id)
        {
            _trusted.Remove(id);
            Refresh();
        }
    }
}
