using Avalonia.Controls;

namespace Privedor.App;

public partial class MainWindow : Window
{
}
