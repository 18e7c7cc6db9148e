using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace ZalviDex.UI.Views
{
    /// <summary>
    /// Joins the layout built in <see cref="BuildLayout"/> to the parts the other files write under their own names.
    /// </summary>
    public partial class ProviderExplorerView
    {
        private void InitializeComponent() => BuildLayout();
        private static MenuFlyout CreateItemMenuFlyout() => CreateItemContextMenu();
        private static Control CreateBreadcrumbItem() => CreateBreadcrumbItemTemplate().Build(null)!;
        private static Panel CreateGridItemsPanel() => CreateItemsWrapPanel().Build()!;
        private Control CreateGridItem() => BuildItemCard();
        private static Panel CreateListItemsPanel() => BuildItemsPanel();
        private Control CreateListItem() => BuildItemRow();
    }

    public static class ProviderExplorerConverters
    {
        public static IValueConverter SortDirectionConverter { get; } = new FuncValueConverter<bool, string>(descending => descending ? "↓" : "↑");
    }
}
