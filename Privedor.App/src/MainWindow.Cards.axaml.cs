/*
 * Builds the device and favorite cards in code. Each card is a rounded border holding a vertical
 * stack of text bound by name to the item's Name and Id, plus a row with a connect button and a
 * remove button. Device cards add a status row bound to Online and Status. Both card kinds share
 * the same helpers and differ only in which handlers their buttons call. The bindings resolve
 * against whatever DataContext each card receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;

namespace Privedor.App;

public partial class MainWindow : Window
{
    private const uint CardBackgroundColor = 0xFF0B1B31;
    private const uint OnlineDotColor = 0xFF31C48D;
    private const uint OfflineDotColor = 0xFF6B7280;

    /// <summary>
    /// A WrapPanel lets the fixed 240-wide cards flow into rows and wrap when the window narrows.
    /// </summary>
    private static Panel BuildDeviceListPanel() => new WrapPanel();

    private Control BuildDeviceCard()
    {
        var border = CreateCardBorder();
        var content = new StackPanel();
        border.Child = content;

        content.Children.Add(CreateNameText());

        var statusRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Two dots are bound to Online and to its negation "!Online", so for a boolean value only
        // one of them shows at a time.
        statusRow.Children.Add(CreateStatusDot(OnlineDotColor, "Online"));
        statusRow.Children.Add(CreateStatusDot(OfflineDotColor, "!Online"));

        var statusText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // ReflectionBinding looks up the path by name at runtime on the DataContext, so a
        // misspelled property is not caught at compile time.
        statusText.Bind(TextBlock.TextProperty, new ReflectionBinding("Status"));
        statusText.Classes.Add("muted");
        statusRow.Children.Add(statusText);
        content.Children.Add(statusRow);

        content.Children.Add(CreateIdText(new Thickness(0, 6, 0, 0)));
        content.Children.Add(CreateActionsGrid(OnDeviceConnectClick, OnDeviceRemoveClick));

        return border;
    }

    private static Panel BuildFavoriteListPanel() => new WrapPanel();

    private Control BuildFavoriteCard()
    {
        var border = CreateCardBorder();
        var content = new StackPanel();
        border.Child = content;

        content.Children.Add(CreateNameText());
        // Favorite cards have no status row, so the ID line takes a larger top gap of 8 instead of
        // 6.
        content.Children.Add(CreateIdText(new Thickness(0, 8, 0, 0)));
        content.Children.Add(CreateActionsGrid(OnFavoriteConnectClick, OnFavoriteRemoveClick));

        return border;
    }

    private static Border CreateCardBorder()
    {
        var border = new Border
        {
            Background = new ImmutableSolidColorBrush(CardBackgroundColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Width = 240,
            Margin = new Thickness(0, 0, 10, 10)
        };
        // The brush follows the "BorderBrush2" resource through an observable, so it picks up the
        // value once the border can reach that resource and updates if it changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush2"));
        return border;
    }

    private static TextBlock CreateNameText()
    {
        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        };
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        return nameText;
    }

    private static TextBlock CreateIdText(Thickness margin)
    {
        var idText = new TextBlock { Margin = margin };
        // StringFormat prefixes the bound value, for example an Id of 42 is shown as "ID: 42".
        idText.Bind(TextBlock.TextProperty, new ReflectionBinding("Id") { StringFormat = "ID: {0}" });
        idText.Classes.Add("muted");
        return idText;
    }

    private static Ellipse CreateStatusDot(uint color, string visibilityPath)
    {
        var dot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = new ImmutableSolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        return dot;
    }

    /// <summary>
    /// The star column lets the connect button stretch across the card, while the Auto column sizes
    /// to the small remove button.
    /// </summary>
    private Grid CreateActionsGrid(
        EventHandler<RoutedEventArgs> connectHandler,
        EventHandler<RoutedEventArgs> removeHandler)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var connectButton = new Button
        {
            Content = "↗  Conectar",
            Theme = this.FindResource("PrimaryButton") as ControlTheme,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        connectButton.Click += connectHandler;
        grid.Children.Add(connectButton);

        var removeButton = new Button
        {
            Content = "✕",
            Theme = this.FindResource("SecondaryButton") as ControlTheme,
            Padding = new Thickness(10, 8, 10, 8)
        };
        // Column 1 is the Auto column, so the remove button sits to the right of the connect
        // button.
        Grid.SetColumn(removeButton, 1);
        removeButton.Click += removeHandler;
        grid.Children.Add(removeButton);

        return grid;
    }
}
