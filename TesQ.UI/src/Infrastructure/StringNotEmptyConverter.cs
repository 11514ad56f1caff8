/*
 * A WPF one-way converter that yields true only for a non-empty string, whitespace included, and
 * false for null or any non-string value.
 */
using System.Globalization;
using System.Windows.Data;

namespace TesQ.UI.Infrastructure;

public class StringNotEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is string s && !string.IsNullOrEmpty(s);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
