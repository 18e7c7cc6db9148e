/*
 * Turns a sort direction into an arrow: down when descending is true, up otherwise.
 */
using Avalonia.Data.Converters;

namespace ZalviDex.UI.Views
{
    public static class ProviderExplorerConverters
    {
        public static IValueConverter SortDirectionConverter { get; } = new FuncValueConverter<bool, string>(descending => descending ? "↓" : "↑");
    }
}
