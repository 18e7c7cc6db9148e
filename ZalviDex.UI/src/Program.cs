/*
 * Starts the Avalonia desktop app with platform detection, after routing Avalonia's log events to
 * a DebugHelperLogSink set to the Warning level.
 */
using Avalonia;
using Avalonia.Logging;

namespace ZalviDex.UI
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            Logger.Sink = new DebugHelperLogSink(LogEventLevel.Warning);
            return AppBuilder.Configure<App>().UsePlatformDetect();
        }
    }
}
