using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace ZalviDex.UI.Converters.Capture
{
    /// <summary>
    /// True when the bound enum value equals the parameter (a value or its name); back, true gives the parameter's value.
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is Enum enumValue && parameter != null && enumValue.Equals(ToEnum(enumValue.GetType(), parameter));
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            return value is true && parameter != null && enumType.IsEnum ? ToEnum(enumType, parameter) : BindingOperations.DoNothing;
        }

        private static object? ToEnum(Type enumType, object parameter) =>
            parameter.GetType() == enumType ? parameter
            : Enum.TryParse(enumType, parameter.ToString(), ignoreCase: true, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// True when the bound capture type is the one named by the parameter.
    /// </summary>
    public class EqualCaptureTypeConverter : EnumToBoolConverter
    {
    }

    /// <summary>
    /// True when the bound region selection result is the one named by the parameter.
    /// </summary>
    public class EqualRegionResultTypeConverter : EnumToBoolConverter
    {
    }

    /// <summary>
    /// True gives a corner radius of the parameter (default 4); false gives square corners.
    /// </summary>
    public class BoolToCornerRadiusConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            double radius = parameter == null ? 4 : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            return value is true ? new CornerRadius(radius) : new CornerRadius(0);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is CornerRadius radius ? radius != default : BindingOperations.DoNothing;
    }
}
