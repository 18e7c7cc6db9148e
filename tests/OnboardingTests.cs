/*
 * Headless tests of the onboarding wizard. They cover navigation and finishing, the save-location
 * step, the hotkey step with its conflict check, OCR language download from a local stub server
 * and recognition, the completion step, and the uploader configuration dialog. Open points
 * SettingsManager.PersonalFolder at a new temp folder before building the wizard, so each test
 * starts with its own settings files. The callback given to the view model records job titles in
 * _ran rather than running them.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI;
using ZalviDex.UI.Onboarding;
using ZalviDex.UI.Onboarding.Controls;
using ZalviDex.UI.Onboarding.Steps;
using ZalviDex.UI.Services;
using ZalviDex.UI.Views.Controls;

namespace ZalviDex.Tests
{
    public class OnboardingTests
    {
        /// <summary>
        /// Titles the wizard asked to run, in the order asked.
        /// </summary>
        private readonly List<string> _ran = new();

        [AvaloniaFact]
        public void Wizard_OpensFromMainWindow_StepsAndFinishes()
        {
            var (vm, window) = Open();
            var main = new MainWindow();
            main.Show();
            main.RunCommand("Onboarding wizard...");
            Assert.IsType<OnboardingWindow>(Assert.Single(main.OwnedWindows));

            Assert.IsType<SaveLocationStepView>(Step(window));
            // The steps go save location, hotkeys, OCR, complete, so Next, Next, Back lands on the
            // hotkey step and two more Next reach the complete step.
            vm.NextCommand.Execute(null);
            vm.NextCommand.Execute(null);
            vm.BackCommand.Execute(null);
            Assert.IsType<HotkeyStepView>(Step(window));
            vm.NextCommand.Execute(null);
            vm.NextCommand.Execute(null);
            Assert.IsType<CompleteStepView>(Step(window));
            vm.FinishCommand.Execute(null);

            Assert.False(window.IsVisible);
            // Finish hides the window and writes OnboardingCompleted into the application config
            // file.
            Assert.True(SettingsManager.ReadApplicationConfig(SettingsManager.ApplicationConfigFilePath)!.OnboardingCompleted);
        }

        [AvaloniaFact]
        public void SaveLocation_SetsTheDefaultSaveFolder()
        {
            var (vm, window) = Open();
            var folder = Path.Combine(TestApp.TempRoot, "Shots");
            // RunJobs lets the step's view set BrowseFolderCallback before the test replaces it.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.NotNull(vm.SaveLocation.BrowseFolderCallback);
            vm.SaveLocation.BrowseFolderCallback = () => Task.FromResult<string?>(folder);
            // Runs the directory picker's button command, which now returns folder.
            window.GetLogicalDescendants().OfType<DirectoryPicker>().Single().GetLogicalDescendants().OfType<Button>().Single().Command!.Execute(null);
            vm.SaveLocation.UseDateSubfolder = true;
            // The date subfolder uses today's date in yyyy-MM-dd form.
            var dated = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd"));
            Assert.Equal(dated, vm.SaveLocation.PreviewPath);
            Assert.True(vm.SaveLocation.IsPathWritable);
            vm.FinishCommand.Execute(null);
            Assert.Equal(dated, SettingsManager.Settings.DefaultFolderDestinationPath);
            Assert.True(Directory.Exists(dated));

            // A folder under /proc cannot be created, so the path is reported as not writable.
            vm.SaveLocation.ScreenshotsFolder = "/proc/zalvidex";
            Assert.False(vm.SaveLocation.IsPathWritable);
        }

        [AvaloniaFact]
        public void Hotkeys_KeptUntilFinish_ConflictShown()
        {
            // With the default workflows, index 1 holds Ctrl+PrintScreen, as checked below.
            HotkeyManager.Instance.Workflows = HotkeyManager.CreateDefaults();
            var (vm, window) = Open();
            vm.NextCommand.Execute(null);
            window.UpdateLayout();
            window.GetLogicalDescendants().OfType<HotkeySelectionControl>().First().GetLogicalDescendants().OfType<Button>().First()
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.KeyPressQwerty(PhysicalKey.Digit5, RawInputModifiers.Control | RawInputModifiers.Shift);
            var region = HotkeyManager.Instance.Workflows[1];
            Assert.Equal("Ctrl+Shift+5", vm.Hotkeys.PrimaryHotkeys[0].HotkeyText);
            // The recorded Ctrl+Shift+5 is shown on the first primary row, while the manager's
            // workflow keeps Ctrl+PrintScreen until Finish.
            Assert.Equal("Ctrl+PrintScreen", region.Hotkey.ToString());
            Assert.False(vm.Hotkeys.HasConflict);

            vm.Hotkeys.SecondaryHotkeys[0].Model.Hotkey = new HotkeyInfo { Key = Key.D5, Modifiers = KeyModifiers.Control | KeyModifiers.Shift };
            vm.Hotkeys.TestHotkeyCommand.Execute(null);
            // A secondary row set to the same key makes the test command report a conflict; it is
            // cleared again before Finish.
            Assert.True(vm.Hotkeys.HasConflict);
            vm.Hotkeys.SecondaryHotkeys[0].Model.Hotkey = new HotkeyInfo();
            vm.FinishCommand.Execute(null);
            Assert.Equal("Ctrl+Shift+5", region.Hotkey.ToString());
            // The saved hotkey file holds the key name "D5".
            Assert.Contains("\"D5\"", File.ReadAllText(HotkeyManager.FilePath));
        }

        [AvaloniaFact]
        public async Task Ocr_DownloadsFromStandIn_AndReads()
        {
            var data = Path.Combine(TestApp.TempRoot, "TessdataStubs");
            var app = Stubs.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", data });
            await app.StartAsync();
            // The server has a file for deu, eng is already installed, and no file is served for
            // fra, so the French download fails.
            File.WriteAllText(Path.Combine(data, "tessdata", "deu.traineddata"), "not real data");
            SettingsManager.Settings.OcrLanguageDataUrl = app.Urls.First() + "/tessdata/";
            var (vm, window) = Open();
            vm.StepIndex = 2;
            window.UpdateLayout();
            Assert.Equal("Installed", vm.Ocr.AvailableLanguages.Single(o => o.Lang.Code == "eng").Lang.Category);
            foreach (var box in window.GetLogicalDescendants().OfType<CheckBox>().Where(b => b.Tag is string && b.IsChecked != true))
            {
                box.IsChecked = true;
                box.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            // Selecting every language checkbox pushes the total past the size threshold.
            Assert.True(vm.Ocr.IsOverSizeThreshold);
            foreach (var option in vm.Ocr.AvailableLanguages) option.IsSelected = option.Lang.Code is "eng" or "deu" or "fra";
            vm.Ocr.ToggleLanguageCommand.Execute("deu");
            Assert.Equal(29, vm.Ocr.TotalSizeMb);

            var reports = new List<string>();
            CaptureManager.StatusReported += reports.Add;
            await vm.Ocr.DownloadAsync();
            CaptureManager.StatusReported -= reports.Add;
            // Only French is reported as failed, and the deu file is saved with the served text
            // unchanged.
            Assert.Equal("OCR languages could not be downloaded: French", Assert.Single(reports));
            Assert.Equal("not real data", File.ReadAllText(Path.Combine(OcrLanguageData.Folder, "deu.traineddata")));
            using var bitmap = new SKBitmap(420, 90);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawText("Onboarding", 16, 60, new SKFont(SKTypeface.Default, 40), new SKPaint { Color = SKColors.Black });
            }
            File.WriteAllText(Path.Combine(OcrLanguageData.Folder, "eng.traineddata"), "not real data");
            // With both language files holding plain text, recognition fails, and the log shows
            // both languages passed as "-l deu+eng".
            Assert.False((await OcrLanguageData.CreateService().RecognizeAsync(bitmap, new OcrOptions())).Success);
            Assert.Contains(DebugHelper.Lines, line => line.Contains("-l deu+eng"));

            // Only German chosen (English data under its name): OCR reads with it alone.
            Directory.Delete(OcrLanguageData.Folder, true);
            // Real English trained data is served under the deu name, so downloading German alone
            // gives a model that reads the drawn word.
            File.Copy(Path.Combine(new TesseractOcrService().GetDataFolder(), "eng.traineddata"), Path.Combine(data, "tessdata", "deu.traineddata"), true);
            foreach (var option in vm.Ocr.AvailableLanguages) option.IsSelected = option.Lang.Code == "deu";
            await vm.Ocr.DownloadAsync();
            Assert.Contains("Onboarding", (await OcrLanguageData.CreateService().RecognizeAsync(bitmap, new OcrOptions())).Text);
        }

        [AvaloniaFact]
        public void Complete_SummaryTipsFirstScreenshotAndSettings()
        {
            var (vm, _) = Open();
            // The completion step counts the three steps before it.
            Assert.Equal(3, vm.CompletedStepCount);
            Assert.Contains(vm.ConfigurationSummary, line => line.StartsWith("Capture hotkey: "));
            vm.ShowTipsOnStartup = false;
            vm.TakeFirstScreenshotCommand.Execute(null);
            vm.OpenSettingsCommand.Execute(null);
            // The two commands ask the callback to run "Capture region" and then "Settings".
            Assert.Equal(["Capture region", "Settings"], _ran);
            Assert.False(SettingsManager.Settings.ShowTipsOnStartup);
        }

        [AvaloniaFact]
        public void UploaderDialog_ShowsDefaultPluginSettings()
        {
            var instance = UploadService.Instance.GetOrAddInstance(UploaderTests.LoadHost());
            var (vm, window) = Open();
            // The wizard shows the same instance that GetOrAddInstance returned for the loaded
            // provider.
            Assert.Same(instance, vm.Uploader);
            window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Configure...")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var dialog = Assert.IsType<OnboardingUploaderConfigDialog>(Assert.Single(window.OwnedWindows));
            var dialogVm = Assert.IsType<OnboardingUploaderConfigDialogViewModel>(dialog.DataContext);
            Assert.Equal("Configure Immich", dialogVm.Title);
            dialogVm.CloseCommand.Execute(null);
            Assert.False(dialog.IsVisible);
            // Closing the dialog leaves the instance's SettingsJson set.
            Assert.NotNull(instance.SettingsJson);
        }

        /// <summary>
        /// Each call points the personal folder at a new temp folder, builds the view model with
        /// the recording callback, and shows the window.
        /// </summary>
        private (OnboardingViewModel, OnboardingWindow) Open()
        {
            SettingsManager.PersonalFolder = Directory.CreateTempSubdirectory("zalvidex-onboarding-").FullName;
            var vm = new OnboardingViewModel(title =>
            {
                _ran.Add(title);
                return Task.CompletedTask;
            });
            var window = new OnboardingWindow(vm);
            window.Show();
            return (vm, window);
        }

        /// <summary>
        /// The first ContentControl whose content is not a string hosts the step, and its
        /// presenter's child is the current step view.
        /// </summary>
        private static Control Step(Window window) => (Control)window.GetLogicalDescendants().OfType<ContentControl>().First(c => c.Content is not string).Presenter!.Child!;
    }
}
