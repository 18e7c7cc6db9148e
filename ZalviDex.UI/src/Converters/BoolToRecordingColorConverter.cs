/*
 * Picks a recording indicator brush from a bool binding, for display only.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZalviDex.UI.Converters;

/// <summary>
/// Red while recording, grey otherwise.
/// </summary>
public class BoolToRecordingColorConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives red, so null or any non-bool value shows grey.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Brushes.Red : Brushes.Gray;

    /// <summary>
    /// Throws NotSupportedException, so the converter works only in one-way bindings.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
