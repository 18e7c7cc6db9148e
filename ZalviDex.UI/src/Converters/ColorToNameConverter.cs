/*
 * Turns a Color into readable text for display, and ignores edits coming back through the binding.
 */
using System.Globalization;
using System.Reflection;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZalviDex.UI.Converters
{
    /// <summary>
    /// A colour's name among Avalonia's named colours, else its hex code.
    /// </summary>
    public class ColorToNameConverter : IValueConverter
    {
        /// <summary>
        /// Built once by reflection over every public static property of Colors and keyed by the
        /// full ARGB value; colours that share a value are grouped, and the first name in each
        /// group is kept.
        /// </summary>
        private static readonly Dictionary<uint, string> Names = typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .GroupBy(property => ((Color)property.GetValue(null)!).ToUInt32())
            .ToDictionary(group => group.Key, group => group.First().Name);

        /// <summary>
        /// The lookup key includes alpha, so a colour with partial alpha falls through to hex; the
        /// hex leaves alpha out, so R 255, G 128, B 0 gives "#FF8000". A non-Color value gives
        /// null.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is Color color ? Names.GetValueOrDefault(color.ToUInt32()) ?? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : null;

        /// <summary>
        /// DoNothing leaves the source untouched when a two-way binding pushes text back.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            BindingOperations.DoNothing;
    }
}
