using Avalonia;
using LanvaRen.Avalonia.Utils;
using Serilog;

namespace LanvaRen.Avalonia;

internal static class Program
{
    /// <summary>
    /// Configures the log (the console and a daily file in logs/ beside the program), then runs the
    /// app until its lifetime ends.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console()
            .WriteTo.File(Path.Join(AppContext.BaseDirectory, "logs", "lanvaren-.log"),
                rollingInterval: RollingInterval.Day)
            .CreateLogger();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application terminated unexpectedly");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Also used by the visual designer.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .ConfigureFonts(fontManager => fontManager.AddFontCollection(new InterFontCollection()))
            .LogToTrace();
}
