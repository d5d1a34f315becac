using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Alvonix.Telephony;
using LanvaRen.Avalonia.Models;

namespace LanvaRen.Avalonia.Converters;

/// <summary>
/// Maps a call state to the status bar's brush, in the state's default signal colour.
/// </summary>
public class TapiStatusToBackgroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any other value, including null, gives no brush.
        if (value is not TapiState tapiState || !StateSignal.DefaultStateSignals.TryGetValue(tapiState, out var signal))
        {
            return null;
        }

        return new SolidColorBrush(signal.Color);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
