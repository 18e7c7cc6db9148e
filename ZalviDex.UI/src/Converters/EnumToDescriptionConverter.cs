/*
 * Shows enum values as their display names in one-way bindings.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using ZalviDex.Platform.Abstractions;

namespace ZalviDex.UI.Converters
{
    /// <summary>
    /// Shows an enum value by its [Description] text.
    /// </summary>
    public class EnumToDescriptionConverter : IValueConverter
    {
        /// <summary>
        /// Values that are not enums, null among them, pass through unchanged.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is Enum enumValue ? enumValue.GetDisplayName() : value;

        /// <summary>
        /// DoNothing leaves the source untouched, so the text can't be turned back into an enum
        /// value.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            BindingOperations.DoNothing;
    }
}
