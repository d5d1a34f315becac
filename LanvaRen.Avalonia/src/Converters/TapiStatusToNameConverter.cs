using System.Globalization;
using Avalonia.Data.Converters;
using Alvonix.Telephony;

namespace LanvaRen.Avalonia.Converters;

/// <summary>
/// Maps a call state to the name shown for it in the status bar and on the Status Signals page.
/// </summary>
public class TapiStatusToNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any other value, including null, gives an empty string.
        return value switch
        {
            TapiState.Idle => "Idle",
            TapiState.Incoming => "Incoming Call",
            TapiState.Ringing => "Ringing",
            TapiState.InACall => "In a Call",
            TapiState.Missed => "Missed Call",
            _ => ""
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
