using Avalonia.Data.Converters;

namespace ZalviDex.UI.Converters
{
    /// <summary>
    /// True (visible) when the bound count is 0.
    /// </summary>
    public static class CountToInverseVisibilityConverter
    {
        public static FuncValueConverter<int, bool> Instance { get; } = new(count => count == 0);
    }
}
