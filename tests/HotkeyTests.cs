/*
 * Headless tests of hotkeys and workflows. They cover the hotkeys page and its recording control,
 * global grabs through HotkeyManager.Instance pressed with xdotool, the workflow editor,
 * image-effect presets applied to a saved capture, and workflows that open tools, auto-capture or
 * record through ffmpeg. Manager is the shared singleton, so workflows set by one test remain
 * until replaced; tests re-register or clear them at the end so no grab is left held. Record types
 * one key into a hotkey row through its control, and FileDialogs answers every file picker with
 * one path.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using ZalviDex.Core;
using ZalviDex.Indexer;
using ZalviDex.Media;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture.ScreenRecording;
using ZalviDex.UI;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;
using ZalviDex.UI.Views.Controls;

namespace ZalviDex.Tests
{
    // Global hotkeys grab on the X server of DISPLAY (Xvfb in CI); xdotool presses them.
    public class HotkeyTests
    {
        /// <summary>
        /// Manager and every view model built here share the single HotkeyManager.Instance and its
        /// workflow list.
        /// </summary>
        private static readonly HotkeyManager Manager = HotkeyManager.Instance;

        [AvaloniaFact]
        public void HotkeysPage_RecordsOnRow_ShowsConflict_SavesAndReloads()
        {
            var vm = new HotkeySettingsViewModel();
            vm.ResetHotkeysCommand.Execute(null);
            vm.AddHotkeyCommand.Execute(null);
            vm.DuplicateHotkeyCommand.Execute(null);
            vm.MoveUpCommand.Execute(null);
            vm.RemoveHotkeyCommand.Execute(null);
            // After reset, add, duplicate, move up and remove there are five rows, which makes
            // index 4 below valid.
            Assert.Equal(5, vm.Hotkeys.Count);
            Assert.Equal(HotkeyStatus.Registered, vm.Hotkeys[0].Status);

            // Ctrl+Shift+4 is recorded on row 4 and registers with the X server.
            var row = Record(vm.Hotkeys[4], Key.D4, KeyModifiers.Control | KeyModifiers.Shift);
            Assert.Equal("Ctrl+Shift+4", row.HotkeyText);
            Assert.Equal(HotkeyStatus.Registered, row.Status);
            // Escape is sent in place of PrintScreen, and the row keeps Ctrl+Shift+4, so Escape
            // does not record a key.
            Record(vm.Hotkeys[4], Key.PrintScreen, KeyModifiers.None, Key.Escape);
            Assert.Equal("Ctrl+Shift+4", row.HotkeyText);
            // Recording Key.Print with no modifier leaves the row's status Failed.
            Record(vm.Hotkeys[4], Key.Print, KeyModifiers.None);
            Assert.Equal(HotkeyStatus.Failed, row.Status);

            // Saving is checked by reloading from disk and comparing each workflow's job and
            // hotkey text in order; RegisterHotkeys then grabs the reloaded set again.
            var saved = Manager.Workflows.Select(w => (w.Job, w.Hotkey.ToString())).ToList();
            Manager.Load();
            Assert.Equal(saved, Manager.Workflows.Select(w => (w.Job, w.Hotkey.ToString())));
            Manager.RegisterHotkeys();
        }

        [AvaloniaFact]
        public void GlobalHotkey_RunsItsJob_AndFailsWhenAnotherProgramHoldsIt()
        {
            var workflow = new HotkeySettings { Job = "QR code generator", Hotkey = new() { Key = Key.D4, Modifiers = KeyModifiers.Control | KeyModifiers.Shift } };
            Manager.Workflows = [workflow];
            var pressed = new TaskCompletionSource<HotkeySettings>();
            // The TaskCompletionSource turns the event into something awaitable, and TrySetResult
            // ignores any later press.
            Manager.HotkeyTriggered += w => pressed.TrySetResult(w);
            Manager.RegisterHotkeys();
            Assert.Equal(HotkeyStatus.Registered, workflow.Hotkey.Status);

            // xdotool sends the keys through the X server of DISPLAY, so the grab fires as it
            // would for a real key press.
            Process.Start("xdotool", "key ctrl+shift+4")!.WaitForExit();
            // Waits at most 5000 ms for the handler to run.
            Assert.True(pressed.Task.Wait(5000));
            var window = new MainWindow();
            window.Show();
            // Running the pressed workflow's job on a main window opens the QR code generator
            // dialog as its only owned window.
            window.RunCommand(pressed.Task.Result.Job);
            Assert.IsType<QrCodeGeneratorDialog>(Assert.Single(window.OwnedWindows));

            // A second X11HotkeyService acts as another program: it finds the key taken, and its
            // own Register marks the key Failed.
            var otherProgram = X11HotkeyService.TryCreate()!;
            var same = new HotkeyInfo { Key = Key.D4, Modifiers = workflow.Hotkey.Modifiers };
            Assert.False(otherProgram.IsFree(same));
            otherProgram.Register([same]);
            Assert.Equal(HotkeyStatus.Failed, same.Status);
            Manager.Workflows = [];
            // Clearing the manager's workflows and registering again releases the grab, so the key
            // is reported free.
            Manager.RegisterHotkeys();
            Assert.True(otherProgram.IsFree(same));
        }

        [AvaloniaFact]
        public void WorkflowEditor_JobPicksTabs_OkSaves_CancelKeeps()
        {
            var workflow = new HotkeySettings { Job = "Capture region" };
            var vm = new WorkflowEditorViewModel(workflow);
            // "Capture region" makes this an image task; choosing the index folder job switches
            // the task settings to that kind.
            Assert.True(vm.TaskSettings.IsImageTask);
            vm.SelectedCategory = vm.Categories.Single(c => c.Name == WorkflowJobs.Tools);
            vm.SelectedJob = vm.SelectedCategory.Jobs.Single(j => j.Model.Job == WorkflowJobs.IndexFolder);
            Assert.True(vm.TaskSettings.IsIndexFolderTask);
            Assert.False(vm.TaskSettings.IsImageTask);

            var view = new WorkflowEditorView { DataContext = vm };
            view.Show();
            var button = view.FindControl<Button>("HotkeyButton")!;
            // Clicking the hotkey button starts recording, so the next KeyDown is taken as the
            // key; Key.Print is stored as Key.PrintScreen.
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Print });
            Assert.Equal(Key.PrintScreen, vm.SelectedKey);
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F5, KeyModifiers = KeyModifiers.Alt });
            Assert.Equal("Alt+F5", vm.HotkeyText);
            // Edits stay in the editor until Save, so the workflow still holds its old job at this
            // point.
            Assert.Equal("Capture region", workflow.Job);
            vm.Save();
            Assert.Equal((WorkflowJobs.IndexFolder, "Alt+F5"), (workflow.Job, workflow.Hotkey.ToString()));
        }

        [AvaloniaFact]
        public async Task ImageEffects_PresetWithTwoEffects_ExportImport_AndCaptureFollowsIt()
        {
            string path = Path.Combine(TestApp.TempRoot, "preset.json");
            // JPEG format and ThumbnailWidth 50 are checked later on the saved capture.
            var task = new TaskSettings { ImageFormat = ImageFileFormat.JPEG, ThumbnailWidth = 50 };
            var vm = new TaskSettingsViewModel(new HotkeySettings { TaskSettings = task });
            var effects = new ImageEffectsViewModel(task, new FileDialogs(path));
            Assert.Contains("Watermark", effects.PresetNames);
            Assert.False(effects.TryAddEffectByBrowserId("Grayscale"));
            effects.SelectedPreset = "Annotate";
            // Grayscale cannot be added with the initial selection but can once the "Annotate"
            // preset is selected.
            Assert.True(effects.TryAddEffectByBrowserId("Grayscale"));
            Assert.True(effects.TryAddEffectByBrowserId("Border"));
            Assert.Equal(new[] { "Grayscale", "Border" }, effects.OrderedEffects.Select(e => e.Name));
            Assert.NotNull(effects.PreviewImage);

            // Export writes the two-effect preset to path, since FileDialogs answers every picker
            // with it; removing one effect and importing brings back two.
            await effects.ExportPresetCommand.ExecuteAsync(null);
            effects.SelectedEffect = effects.OrderedEffects[1];
            effects.RemoveSelectedEffectCommand.Execute(null);
            await effects.ImportPresetCommand.ExecuteAsync(null);
            Assert.Equal(2, effects.OrderedEffects.Count);

            using var capture = new SKBitmap(100, 80);
            capture.Erase(SKColors.Red);
            string saved = TaskImageProcessor.Save(capture, task, Path.Combine(TestApp.TempRoot, "capture"));
            using var result = SKBitmap.Decode(saved);
            Assert.EndsWith(".jpg", saved);
            // A 100x80 capture comes back 120x100, so the preset's effects added 20 pixels to each
            // dimension.
            Assert.Equal((120, 100), (result.Width, result.Height));
            var pixel = result.GetPixel(60, 50);
            // The centre pixel of the all-red capture has red and green within 8 of each other and
            // red above 40, so grayscale turned it grey rather than leaving it red or making it
            // black.
            Assert.True(Math.Abs(pixel.Red - pixel.Green) < 8 && pixel.Red > 40);
            // Setting ThumbnailWidth writes a "-thumbnail" JPEG next to the capture.
            Assert.True(File.Exists(Path.Combine(TestApp.TempRoot, "capture-thumbnail.jpg")));

            File.WriteAllText(path, "not a preset");
            await effects.ImportPresetCommand.ExecuteAsync(null);
            // Importing text that is not a preset sets a status message naming the file and leaves
            // both effects in place.
            Assert.Equal("preset.json holds no effects preset.", effects.StatusMessage);
            Assert.Equal(2, effects.OrderedEffects.Count);
        }

        [AvaloniaFact]
        public async Task Workflows_AutoCaptureIndexFolderAndRecording_RunWithTheirOwnSettings()
        {
            var window = new MainWindow();
            window.Show();
            await window.RunWorkflow(new HotkeySettings { Job = WorkflowJobs.IndexFolder, IndexFolderSettings = { Output = IndexerOutput.Json, MaxDepthLevel = 2, SkipHiddenFolders = false } });
            var index = (IndexFolderViewModel)Assert.IsType<IndexFolderView>(Assert.Single(window.OwnedWindows)).DataContext!;
            // The IndexFolderSettings given to the workflow show up on the index view model it
            // opened.
            Assert.Equal((IndexerOutput.Json, 2, false), (index.SelectedOutputFormat, index.MaxDepthLevel, index.SkipHiddenFolders));

            // The chained assignment sets the default save folder and keeps its path for the file
            // checks below.
            var folder = SettingsManager.Settings.DefaultFolderDestinationPath = Directory.CreateDirectory(Path.Combine(TestApp.TempRoot, "WorkflowRuns")).FullName;
            await window.RunWorkflow(new HotkeySettings { Job = "Auto capture", TaskSettings = { ImageFormat = ImageFileFormat.JPEG, ShowAfterCaptureWindow = false } });
            var auto = (AutoCaptureViewModel)window.OwnedWindows.OfType<AutoCaptureWindow>().Single().DataContext!;
            auto.RepeatTime = 1;
            auto.StartStopCommand.Execute(null);
            // With RepeatTime 1, the loop polls every 100 ms for up to 50 rounds (5 s) until the
            // first capture, then stops, so exactly one jpg is expected.
            for (int i = 0; i < 50 && auto.CaptureCount < 1; i++) await Task.Delay(100);
            auto.StopCapture();
            Assert.EndsWith(".jpg", Assert.Single(Directory.GetFiles(folder)));

            // Fresh FFmpegOptions mean the workflow's TaskSettings decide the codec and frame
            // rate, not options left by an earlier test.
            SettingsManager.Settings.FFmpegOptions = new FFmpegOptions();
            await window.RunWorkflow(new HotkeySettings { Job = "Recording", TaskSettings = { VideoFPS = 10, VideoCodec = "libvpx-vp9", VideoDuration = 2 } });
            var (codec, fps, duration) = MediaTests.Probe(Directory.GetFiles(folder, "*.webm").Single());
            Assert.Equal(("vp9", "10/1"), (codec, fps));
            // A 2 s VideoDuration must give a file between 1.5 and 3 s long.
            Assert.InRange(duration, 1.5, 3);
            // Two presses within the start delay start one recording, which the next press stops.
            var endless = new HotkeySettings { Job = "Recording", TaskSettings = { RecordingIntent = "GIF", VideoStartDelay = 1, VideoDuration = 0 } };
            var recording = window.RunWorkflow(endless);
            await Task.WhenAll(recording, window.RunWorkflow(endless));
            // Waiting 1500 ms passes the 1 s start delay, so the recording is running when the
            // third press stops it.
            await Task.Delay(1500);
            await window.RunWorkflow(endless);
            // After the stop no ffmpeg process remains, and exactly one GIF was written.
            Assert.Empty(System.Diagnostics.Process.GetProcessesByName("ffmpeg"));
            Assert.Equal("gif", MediaTests.Probe(Assert.Single(Directory.GetFiles(folder, "*.gif"))).Codec);
        }

        [AvaloniaFact]
        public void VideoAndTaskTabs_EditTheWorkflow()
        {
            var workflow = new HotkeySettings { Job = "Recording" };
            var vm = new TaskSettingsViewModel(workflow);
            Assert.True(vm.IsVideoTask);
            // The backend choices come from the recording controller's list, and a selection is
            // written through to the workflow.
            Assert.Equal(VelveVikRecordingController.LinuxBackendPreferences, vm.PreferredLinuxCaptureBackendOptions);
            vm.SelectedPreferredLinuxCaptureBackend = LinuxRecordingBackendPreference.FFmpegX11Grab;
            Assert.Equal(LinuxRecordingBackendPreference.FFmpegX11Grab, workflow.LinuxRecordingBackend);
            Assert.False(vm.IsFFmpegDownloadVisible);
            vm.RunLinuxRecordingDiagnosticsCommand.Execute(null);
            // The ffmpeg download prompt is hidden, and the diagnostics report the ffmpeg version
            // found.
            Assert.Contains("FFmpeg: ffmpeg: ffmpeg version", vm.LinuxRecordingDiagnosticForegroundSummary);

            var openUrl = vm.TaskFlagGroups.First(g => g.Title == "After Upload").Flags.Single(f => f.Name == nameof(AfterUploadTasks.OpenURL));
            openUrl.IsChecked = true;
            // Checking OpenURL adds its flag to AfterUploadJob next to CopyURLToClipboard, which
            // was already set.
            Assert.Equal(AfterUploadTasks.CopyURLToClipboard | AfterUploadTasks.OpenURL, workflow.TaskSettings.AfterUploadJob);
        }

        /// <summary>
        /// Shows the control in a new window, clicks its first button to start recording, and sends
        /// one KeyDown (with instead in place of key if given). It then runs dispatcher jobs so the
        /// result reaches the row before the same item is returned.
        /// </summary>
        private static HotkeyItemViewModel Record(HotkeyItemViewModel item, Key key, KeyModifiers modifiers, Key? instead = null)
        {
            var control = new HotkeySelectionControl { DataContext = item };
            new Window { Content = control }.Show();
            control.GetVisualDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            control.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = instead ?? key, KeyModifiers = modifiers });
            Dispatcher.UIThread.RunJobs();
            return item;
        }

        /// <summary>
        /// Open and save pickers both return the one path, so an export and a later import use the
        /// same file; the folder picker returns null and the clipboard and launch calls do nothing.
        /// </summary>
        private sealed class FileDialogs(string path) : IDialogService
        {
            public Task<string?> OpenFolderPickerAsync(string title) => Task.FromResult<string?>(null);
            public Task<string?> OpenFilePickerAsync(string title, IReadOnlyList<FilePickerFileType> fileTypes) => Task.FromResult<string?>(path);
            public Task<string?> SaveFilePickerAsync(string title, string suggestedFileName, IReadOnlyList<FilePickerFileType> fileTypes) => Task.FromResult<string?>(path);
            public Task<string?> GetClipboardTextAsync() => Task.FromResult<string?>(null);
            public Task SetClipboardTextAsync(string text) => Task.CompletedTask;
            public Task SetClipboardImageAsync(Bitmap bitmap) => Task.CompletedTask;
            public Task<bool> LaunchFileAsync(string path) => Task.FromResult(false);
        }
    }
}
