using Avalonia;
using Avalonia.Headless;
using ZalviDex.Common;
using ZalviDex.Core;

[assembly: AvaloniaTestApplication(typeof(ZalviDex.Tests.TestApp))]

namespace ZalviDex.Tests
{
    /// <summary>
    /// Builds the real App headless; the log goes to a temporary folder.
    /// </summary>
    public static class TestApp
    {
        public static string TempRoot { get; } = Directory.CreateTempSubdirectory("zalvidex-tests-").FullName;

        public static AppBuilder BuildAvaloniaApp()
        {
            DebugHelper.LogFolder = Path.Combine(TempRoot, "Logs");
            SettingsManager.PersonalFolder = TempRoot;
            return AppBuilder.Configure<ZalviDex.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        }
    }
}
