/*
 * Builds the main window's list visuals in code instead of markup. Each pane entry becomes a
 * five-column grid row whose icon, name, type, size and modified cells are bound by property name
 * to the entry. Drives are shown as a horizontal strip of small buttons that carry each drive's
 * Path in their Tag, and every button's click goes to Drive_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PhoneCommander.Desktop.ViewModels;
namespace PhoneCommander.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both template arguments are ignored, so each row gets its data only through bindings against
    /// its DataContext.
    /// </summary>
    private static IDataTemplate CreatePaneEntryTemplate()
        => new FuncDataTemplate<PaneEntry>((_, _) => BuildPaneEntryRow());

    private static Control BuildPaneEntryRow()
    {
        // The fixed columns take 322 pixels, and the name column fills the rest; for example, a
        // 600-pixel-wide pane leaves 278 pixels for names.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*,90,80,120")
        };

        // The three icon layers share one 24-pixel panel in a 32-pixel column. They are added as
        // glyph, icon image, thumbnail, so a later layer with a non-null source draws over the
        // earlier ones.
        var icon = new Panel
        {
            Width = 24,
            Height = 24
        };
        Grid.SetColumn(icon, 0);

        var glyph = new Path
        {
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyph.Bind(Path.DataProperty, new Binding("IconGeometry"));
        glyph.Bind(Shape.FillProperty, new Binding("IconBrush"));
        icon.Children.Add(glyph);

        var iconImage = new Image
        {
            Stretch = Stretch.Uniform,
            Width = 20,
            Height = 20
        };
        iconImage.Bind(Image.SourceProperty, new Binding("IconImage"));
        icon.Children.Add(iconImage);

        var thumbnail = new Image
        {
            Stretch = Stretch.UniformToFill,
            Width = 24,
            Height = 24
        };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        icon.Children.Add(thumbnail);

        row.Children.Add(icon);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var kind = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.75,
            FontSize = 11,
            Margin = new Thickness(8, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(kind, 2);
        kind.Bind(TextBlock.TextProperty, new Binding("TypeText"));
        row.Children.Add(kind);

        var size = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.7,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(size, 3);
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        row.Children.Add(size);

        var modified = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
            FontSize = 11,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(modified, 4);
        modified.Bind(TextBlock.TextProperty, new Binding("ModifiedText"));
        row.Children.Add(modified);

        return row;
    }

    /// <summary>
    /// Lays the drive buttons out left to right, 4 pixels apart.
    /// </summary>
    private static ITemplate<Panel?> CreateDriveItemsPanel()
        => new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        });

    /// <summary>
    /// This is an instance method because the click handler is an instance member. Items are typed
    /// as object, so any item with Name and Path properties binds.
    /// </summary>
    private IDataTemplate CreateDriveButtonTemplate()
        => new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                FontSize = 11,
                Padding = new Thickness(8, 2, 8, 2)
            };
            button.Bind(Button.ContentProperty, new Binding("Name"));
            // Tag holds the drive's Path, so the shared click handler can tell which drive was
            // clicked.
            button.Bind(Button.TagProperty, new Binding("Path"));
            // Each newly built button attaches the handler, and this template never detaches it.
            button.Click += Drive_Click;
            return button;
        });
}
