/*
 * Builds the item templates for the destination settings list boxes in code. Categories get a
 * plain name row. Instances get a row with a default marker, a name, a provider line and an
 * options menu. Each template is a static FuncDataTemplate that ignores its arguments and builds a
 * fresh control tree per item, so every binding resolves against that row's DataContext. The
 * instance menu items take their commands from the enclosing ListBox's data context and pass the
 * row item as the parameter, so one command serves every row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace ZalviDex.UI.Views;

public partial class DestinationSettingsView : PageView
{
    private const string DefaultMarkGeometry = "M12,0A12,12,0,1,0,24,12,12,12,0,0,0,12,0ZM10.8,18.6L4.2,12l1.68-1.68L10.8,15.24l7.32-7.32L19.8,9.6Z";

    /// <summary>
    /// Both lambda arguments are discarded, so no data is read at build time and every value
    /// arrives later through bindings.
    /// </summary>
    public static readonly FuncDataTemplate<object> CategoryItemTemplate = new((_, _) => BuildCategoryItem());

    public static readonly FuncDataTemplate<object> InstanceItemTemplate = new((_, _) => BuildInstanceItem());

    /// <summary>
    /// Opens the attached flyout only when the sender is a Button that has one; any other sender is
    /// ignored.
    /// </summary>
    private void InstanceOptions_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Flyout != null)
        {
            btn.Flyout.ShowAt(btn);
        }
    }

    private static Control BuildCategoryItem()
    {
        var text = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 4)
        };
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    }

    private static Control BuildInstanceItem()
    {
        // Five columns: the marker sizes to content, then a 12px gap, the text stack taking the
        // remaining width, an 8px gap and the options button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,12,*,8,Auto"),
            Margin = new Thickness(4)
        };

        var defaultMark = new Path
        {
            Data = Geometry.Parse(DefaultMarkGeometry),
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(defaultMark, 0);
        // The fill follows the theme resource observable, and visibility tracks IsDefault, so only
        // the default instance's row shows the mark.
        defaultMark.Bind(Shape.FillProperty, defaultMark.GetResourceObservable("AccentFillColorDefaultBrush"));
        defaultMark.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        grid.Children.Add(defaultMark);

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(texts, 2);

        var name = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        texts.Children.Add(name);

        var provider = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        provider.Bind(TextBlock.TextProperty, new Binding("ProviderName"));
        // Uses the same resource-observable binding so the secondary text colour follows the
        // theme.
        provider.Bind(TextBlock.ForegroundProperty, provider.GetResourceObservable("TextFillColorSecondaryBrush"));
        texts.Children.Add(provider);

        grid.Children.Add(texts);

        var flyout = new MenuFlyout();
        // The paths start with DataContext because the binding source is the ListBox control
        // itself, not the row item.
        flyout.Items.Add(CreateInstanceMenuItem("Set as Default", "DataContext.InstanceManager.SetDefaultCommand"));
        flyout.Items.Add(CreateInstanceMenuItem("Duplicate", "DataContext.InstanceManager.DuplicateInstanceCommand"));
        flyout.Items.Add(CreateInstanceMenuItem("Export .xsdc", "DataContext.ExportInstanceCommand"));
        flyout.Items.Add(new Separator());
        flyout.Items.Add(CreateInstanceMenuItem("Remove", "DataContext.InstanceManager.RemoveInstanceCommand"));

        var options = new Button
        {
            Content = "...",
            Padding = new Thickness(8, 4, 8, 4),
            Flyout = flyout
        };
        Grid.SetColumn(options, 4);
        AutomationProperties.SetName(options, "Instance Options");
        grid.Children.Add(options);

        return grid;
    }

    private static MenuItem CreateInstanceMenuItem(string header, string commandPath)
    {
        var item = new MenuItem
        {
            Header = header
        };
        // The relative source walks the logical tree to the nearest ListBox ancestor.
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox),
                Tree = TreeType.Logical
            }
        });
        // An empty Binding yields the current DataContext, which is the row's item, so the command
        // receives the instance it acts on.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }
}
