/*
 * Finds the largest screen by pixel area for analytics. It returns 0 by 0 whenever no size can be
 * found: no classic desktop lifetime, no main window, or no screens.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Alvonix.Analytics;

namespace LanvaRen.Avalonia.Utils;

/// <summary>Helpers for gathering screen dimensions from the Avalonia application lifetime.</summary>
public static class AnalyticsExtensions
{
    /// <summary>Retrieves the dimensions of the largest available screen from the application lifetime.</summary>
    public static ScreenSize GetScreenSize()
    {
        switch (Application.Current?.ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime lifetime:
            {
                // The null-conditional makes screens null when there is no main window.
                var screens = lifetime.MainWindow?.Screens.All;
                
                if (screens is null)
                {
                    return new ScreenSize
                    {
                        Width = 0,
                        Height = 0
                    };
                }
                
                // Screens are ranked by Width times Height. For example, 1920x1080 (2,073,600)
                // beats 2560x720 (1,843,200) even though it is narrower. On a tie the earlier
                // screen wins, because OrderByDescending keeps list order.
                var screen = screens
                    .OrderByDescending(s => s.Bounds.Width * s.Bounds.Height)
                    .FirstOrDefault();
                
                // FirstOrDefault gives null when the screen list is empty.
                if (screen is null)
                {
                    return new ScreenSize
                    {
                        Width = 0,
                        Height = 0
                    };
                }

                return new ScreenSize
                {
                    Width = screen.Bounds.Width,
                    Height = screen.Bounds.Height
                };
            }
            // This case covers a null Application.Current and any lifetime that is not a classic
            // desktop one.
            default:
                return new ScreenSize
                {
                    Width = 0,
                    Height = 0
                };
        }
    }
}
