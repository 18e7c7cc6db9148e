using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.Views;

/// <summary>
/// View for the Provider Explorer window.
/// Displays a unified view of local and remote file providers with breadcrumb navigation.
/// </summary>
public partial class ProviderExplorerView : UserControl
{
    #region Layout Parts

    /// <summary>
    /// Context menu shown for an item in the file list.
    /// </summary>
    private static MenuFlyout CreateItemContextMenu()
    {
        var menu = new MenuFlyout();

        var openItem = CreateItemMenuItem("Open / Preview", "OpenItemCommand");
        menu.Items.Add(openItem);

        var copyUrlItem = CreateItemMenuItem("Copy URL", "CopyUrlCommand");
        // Copy URL is hidden whenever the entry's Url is null or empty.
        copyUrlItem.Bind(Visual.IsVisibleProperty, new Binding("Item.Url")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        menu.Items.Add(copyUrlItem);

        var downloadItem = CreateItemMenuItem("Download", "DownloadItemCommand");
        // The leading "!" negates the value, so Download is shown only for non-directories.
        downloadItem.Bind(Visual.IsVisibleProperty, new Binding("!Item.IsDirectory"));
        menu.Items.Add(downloadItem);

        menu.Items.Add(new Separator());

        // Delete has no visibility binding and is shown for every entry.
        var deleteItem = CreateItemMenuItem("Delete", "DeleteItemCommand");
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// Creates a menu item whose command lives on the view's data context and whose parameter is the clicked item.
    /// </summary>
    private static MenuItem CreateItemMenuItem(string header, string commandName)
    {
        var menuItem = new MenuItem { Header = header };
        // The item's DataContext is the entry, not the view model, so the command is looked up on
        // the nearest enclosing UserControl's DataContext.
        menuItem.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical
            }
        });
        // An empty binding passes the item's own DataContext, which is the clicked entry, as the
        // command parameter.
        menuItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        return menuItem;
    }

    /// <summary>
    /// Horizontal panel hosting the breadcrumb segments.
    /// </summary>
    private static FuncTemplate<Panel?> CreateBreadcrumbItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        });

    /// <summary>
    /// Template for a single breadcrumb segment: a link button followed by a separator glyph.
    /// </summary>
    private static FuncDataTemplate<object> CreateBreadcrumbItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var button = new Button();
            panel.Children.Add(button);
            button.Bind(ContentControl.ContentProperty, new Binding("Name"));
            // Same ancestor lookup as the context menu, because the segment's DataContext is the
            // breadcrumb entry.
            button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToBreadcrumbCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // The segment's Path is the navigation target.
            button.Bind(Button.CommandParameterProperty, new Binding("Path"));
            button.Classes.Add("hyperlink");
            button.Padding = new Thickness(4, 2, 4, 2);
            button.Bind(AutomationProperties.NameProperty, new Binding("Name")
            {
                StringFormat = "Navigate to {0}"
            });

            var separator = new TextBlock();
            // Every segment, including the last, is followed by the separator glyph.
            panel.Children.Add(separator);
            separator.Text = "›";
            separator.VerticalAlignment = VerticalAlignment.Center;
            // A resource observable keeps the separator colour in step with theme changes.
            separator.Bind(TextBlock.ForegroundProperty, separator.GetResourceObservable("TextFillColorTertiaryBrush"));

            return panel;
        });

    /// <summary>
    /// Wrapping panel used for the tile layout of items.
    /// </summary>
    private static FuncTemplate<Panel?> CreateItemsWrapPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal
        });

    #endregion
}
