/*
 * Builds, in code rather than markup, the card shown for each item in the provider explorer, plus
 * the panel that stacks those items. Every card element binds by path to the item's DataContext
 * (Icon, Thumbnail, HasThumbnail, Item.Name, SizeText, DateText). Theme brushes come from resource
 * lookups. The card's Tag points at the view's "Root" context, so the shared flyout and the
 * double-tap handler can reach view-level state.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.VisualTree;
using ZalviDex.Common;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views
{
    public partial class ProviderExplorerView : UserControl
    {
        private Control BuildItemCard()
        {
            var card = new Border
            {
                Margin = new Thickness(8),
                Width = 180,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Resource observables re-resolve the brush when the theme's resources change, unlike
            // a one-time lookup.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundFillColorDefaultBrush"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("CardStrokeColorDefaultBrush"));
            // The card's own DataContext stays the item, so the view-level context goes into Tag
            // instead.
            card.Bind(TagProperty, new Binding(nameof(DataContext)) { Source = this.FindControl<Control>("Root") });
            // Including Bubble lets double-taps that start on the image or text inside the card
            // still reach the handler.
            card.AddHandler(InputElement.DoubleTappedEvent, OnItemDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The `as` cast yields null when the resource isn't a FlyoutBase, leaving the card
            // without a context menu.
            card.ContextFlyout = this.FindResource("ItemMenuFlyout") as FlyoutBase;
            // An item named "clip.mp4" is announced as "Media Item: clip.mp4".
            card.Bind(AutomationProperties.NameProperty, new Binding("Item.Name") { StringFormat = "Media Item: {0}" });

            var content = new StackPanel { Spacing = 8 };
            card.Child = content;

            // Thumbnail area: icon underneath, image on top when available
            var thumbnailBorder = new Border
            {
                Height = 130,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true
            };
            thumbnailBorder.Bind(Border.BackgroundProperty, thumbnailBorder.GetResourceObservable("SolidBackgroundFillColorBaseBrush"));
            content.Children.Add(thumbnailBorder);

            // A Panel overlays its children in add order, so the icon sits behind the image.
            var thumbnailPanel = new Panel();
            thumbnailBorder.Child = thumbnailPanel;

            var icon = new TextBlock
            {
                FontSize = 40,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
            thumbnailPanel.Children.Add(icon);

            var thumbnail = new Image { Stretch = Stretch.Uniform };
            thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            // When HasThumbnail is false the image is hidden and the icon underneath shows.
            thumbnail.Bind(IsVisibleProperty, new Binding("HasThumbnail"));
            thumbnailPanel.Children.Add(thumbnail);

            var details = new StackPanel { Spacing = 2 };
            content.Children.Add(details);

            // The card width is fixed at 180, so long names end in an ellipsis; the tooltip below
            // carries the full name.
            var name = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("Item.Name"));
            name.Bind(ToolTip.TipProperty, new Binding("Item.Name"));
            details.Children.Add(name);

            var secondaryInfo = new TextBlock { FontSize = 11 };
            secondaryInfo.Bind(TextBlock.TextProperty, new Binding("SizeText"));
            secondaryInfo.Bind(TextBlock.ForegroundProperty, secondaryInfo.GetResourceObservable("TextFillColorSecondaryBrush"));
            details.Children.Add(secondaryInfo);

            var tertiaryInfo = new TextBlock { FontSize = 11 };
            tertiaryInfo.Bind(TextBlock.TextProperty, new Binding("DateText"));
            tertiaryInfo.Bind(TextBlock.ForegroundProperty, tertiaryInfo.GetResourceObservable("TextFillColorTertiaryBrush"));
            details.Children.Add(tertiaryInfo);

            return card;
        }

        private static Panel BuildItemsPanel()
        {
            var panel = new StackPanel();
            // Template priority lets a value set directly on the panel take precedence over this
            // zero spacing.
            panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
            return panel;
        }
    }
}
