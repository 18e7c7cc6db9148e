using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace ZalviDex.UI.Converters
{
    /// <summary>
    /// Treats a string as a resource key: gives the app resource of that key, or the string itself when there is none.
    /// </summary>
    public class DynamicResourceConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var app = Application.Current;
            if (value is string key && app != null && app.TryGetResource(key, app.ActualThemeVariant, out var resource))
            {
                return resource;
            }
            return value;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value;
    }
}
