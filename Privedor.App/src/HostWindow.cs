using Avalonia.Controls;
using Avalonia.Media;

namespace Privedor.App;

/// <summary>
/// Fenêtre réelle utilisée pour contenir un onglet Host détaché.
/// </summary>
sealed class HostWindow : Window
{
    /// <summary>Conteneur du host dans cette fenêtre.</summary>
    public DockPanel Host { get; }

    public HostWindow(string title, double width, double height)
    {
        Host = new DockPanel();

        Title = title;
        Width = width;
        Height = height;
        // Lower bounds keep the detached view usable even if a smaller size is requested.
        MinWidth = 320;
        MinHeight = 180;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#081426"));

        // The padding sits outside Host, so content placed in Host is inset by 10 on every side.
        Content = new Border
        {
            Padding = new Avalonia.Thickness(10),
            Child = Host
        };
    }
}
