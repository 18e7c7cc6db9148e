/*
 * Builds one row of the explorer's item list: a hand-cursor border holding a four-column grid of
 * icon or thumbnail, name, size and modified text, each bound to the row's data context. A hover
 * style tints the background, double taps go to OnItemDoubleTapped, and the context menu comes
 * from the "ItemMenuFlyout" resource.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using ZalviDex.UI.ViewModels;
using ZalviDex.Uploaders;
using ZalviDex.UploaderPluginSdk;

using ZalviDex.Core;

namespace ZalviDex.UI.Views;

public partial class ProviderExplorerView : UserControl
{
    private Control BuildItemRow()
    {
        // A transparent background rather than none makes the whole row hit-testable, so hover and
        // taps register on empty padding too. It is set at style priority, so the pointer-over
        // style below can replace it.
        var row = new Border
        {
            Padding = new Thickness(16, 8, 16, 8),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        row.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Style);
        // The row's own data context is the item, so Tag carries the view's data context for code
        // handling the row.
        row.Bind(TagProperty, new Binding(nameof(DataContext)) { Source = this });
        // Direct plus Bubble lets the handler run when the double tap hits the row itself or
        // bubbles up from a child text block or image.
        row.AddHandler(DoubleTappedEvent, OnItemDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // If the resource is missing or is not a flyout, the cast yields null and the row has no
        // context menu.
        row.ContextFlyout = this.FindResource("ItemMenuFlyout") as FlyoutBase;
        row.Bind(AutomationProperties.NameProperty, new Binding("Item.Name") { StringFormat = "Media Item: {0}" });
        // A dynamic resource lets the hover brush follow theme changes.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ControlFillColorSecondaryBrush"))
            }
        });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,130,130")
        };
        row.Child = grid;

        var iconBox = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true
        };
        Grid.SetColumn(iconBox, 0);
        // The resource observable re-applies the brush when the theme changes.
        iconBox.Bind(Border.BackgroundProperty, iconBox.GetResourceObservable("SolidBackgroundFillColorBaseBrush"));

        // The panel stacks both children in one cell, so the thumbnail, added last, covers the
        // icon text only while HasThumbnail is true.
        var iconPanel = new Panel();
        iconBox.Child = iconPanel;

        var iconText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 16
        };
        iconText.Bind(TextBlock.TextProperty, new Binding("Icon"));
        iconPanel.Children.Add(iconText);

        var thumbnail = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Bind(IsVisibleProperty, new Binding("HasThumbnail"));
        iconPanel.Children.Add(thumbnail);

        grid.Children.Add(iconBox);

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Item.Name"));
        // The tooltip shows the full name when the text is trimmed with an ellipsis.
        nameText.Bind(ToolTip.TipProperty, new Binding("Item.Name"));
        grid.Children.Add(nameText);

        var sizeText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        Grid.SetColumn(sizeText, 2);
        sizeText.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("TextFillColorSecondaryBrush"));
        grid.Children.Add(sizeText);

        var modifiedText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        Grid.SetColumn(modifiedText, 3);
        modifiedText.Bind(TextBlock.TextProperty, new Binding("ModifiedText"));
        modifiedText.Bind(TextBlock.ForegroundProperty, modifiedText.GetResourceObservable("TextFillColorSecondaryBrush"));
        grid.Children.Add(modifiedText);

        return row;
    }
}
