/*
 * One-way Avalonia converter that negates a bool binding value. Anything that is not a bool, null
 * included, throws ArgumentOutOfRangeException, and ConvertBack is not supported.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace LanvaRen.Avalonia.Converters;

public class InvertedBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }

        throw new ArgumentOutOfRangeException();
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
