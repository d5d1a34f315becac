using System.Globalization;
using Avalonia.Data.Converters;
using Alvonix.Devices;

namespace LanvaRen.Avalonia.Converters;

public class DeviceTypeToIconSource : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not AlvonixHidDeviceType alvonixHidDeviceType)
        {
            // Null or a value of any other type gives an empty string instead of an exception.
            return "";
        }

        // A Name other than the three listed throws ArgumentOutOfRangeException, so a new device
        // type needs its own entry here.
        return alvonixHidDeviceType.Name switch
        {
            "Flag" => "avares://LanvaRen.Avalonia/Assets/Svgs/flag.svg",
            "Orb" => "avares://LanvaRen.Avalonia/Assets/Svgs/orb.svg",
            "Dongle" => "avares://LanvaRen.Avalonia/Assets/Svgs/dongle.svg",
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
