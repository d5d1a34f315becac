using Avalonia.Media;

namespace LanvaRen.Avalonia.Utils
{
    /// <summary>Utility for converting Avalonia colors to hex string representation.</summary>
    internal static class AnalyticsColor
    {
        /// <summary>Converts an Avalonia Color struct to a hex string (e.g. #FF0000).</summary>
        public static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>Converts a color string to its normalized hex representation, or returns the original if unparseable.</summary>
        public static string ToHex(string color) =>
            Color.TryParse(color, out var avaloniaColor)
                ? ToHex(avaloniaColor)
                : color;
    }
}
