using Avalonia;
using Avalonia.Headless;
using ZalviDex.Core;

[assembly: AvaloniaTestApplication(typeof(ZalviDex.Tests.TestApp))]
// The settings, the personal folder and the upload service are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
            SettingsManager.PersonalFolder = Path.Combine(TempRoot, "Personal");
            return AppBuilder.Configure<ZalviDex.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        }
    }
}
