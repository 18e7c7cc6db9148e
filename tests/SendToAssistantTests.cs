/*
 * Exercises the Send to flow, pin to screen, the assistant overlay and tesseract OCR against the
 * headless app. Each test writes its own PNG files through TextImage, builds the prompt view model
 * or the main window, and drives commands or key presses directly. It then checks the windows,
 * history, clipboard or recognised text that result. Upload tests first set the upload destination
 * through UploaderTests and then look for "/photos/" in the returned URLs. Settings and history
 * are process-wide, so the test that changes the default task settings puts them back at its end.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using VelveVik.Immich.Plugin.Settings;
using ZalviDex.Assistant;
using ZalviDex.Core;
using ZalviDex.History;
using ZalviDex.Platform.Abstractions;
using ZalviDex.UI;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;

namespace ZalviDex.Tests
{
    /// <summary>
    /// Send to (the prompt and its actions), pin to screen, and the assistant overlay with tesseract OCR.
    /// </summary>
    public class SendToAssistantTests
    {
        [AvaloniaFact]
        public async Task SendTo_TwoImages_PromptChoosesUploadNow_AndBothAreUploaded()
        {
            // The destination is set before any upload, because the URLs checked at the end of the
            // test come from whatever destination is active at that moment.
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot());
            var files = new[] { TextImage("one.png", "One"), TextImage("two.png", "Two") };
            var selection = new SendToPromptViewModel(files, new TaskSettings());
            // Two PNG files give a count summary and the image-only kind, so pinning is offered;
            // indexing is not, because no folder was selected.
            Assert.Equal(("2 files", "Images only", true, false), (selection.SelectionSummary, selection.SelectionKindDisplay, selection.CanPinToScreen, selection.CanIndexFolder));
            var prompt = new SendToPromptWindow { DataContext = selection };
            prompt.Show();
            // Choosing an action in the prompt closes the window and records the choice in
            // ChosenAction; the main window then runs that recorded action for the same selection.
            selection.UploadContentCommand.Execute(null);
            Assert.False(prompt.IsVisible);

            var main = new MainWindow();
            main.Show();
            await main.RunSendToAsync(selection.ChosenAction, selection);
            var uploaded = HistoryManager.Instance.GetHistoryItems();
            // Each selected file must appear in history with an upload URL, which shows that both
            // files were uploaded and not only the first.
            Assert.All(files, file => Assert.Contains(uploaded, item => item.FilePath == file && item.URL.Contains("/photos/")));
        }

        [AvaloniaFact]
        public void SendTo_FolderPolicyExpandsFolders_AndAMixedSelectionOffersNeitherPinNorIndex()
        {
            // Builds folder/top.txt and folder/sub/deep.txt so that recursive and top-level
            // expansion give different file counts.
            var folder = Directory.CreateTempSubdirectory("zalvidex-sendto-").FullName;
            var nested = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
            File.WriteAllText(Path.Combine(folder, "top.txt"), "a");
            File.WriteAllText(Path.Combine(nested, "deep.txt"), "b");
            var file = TextImage("mixed.png", "M");

            var mixed = new SendToPromptViewModel([file, folder], new TaskSettings { SendToFolderPolicy = SendToFolderPolicy.IncludeFilesRecursively });
            // With recursive expansion the selection holds mixed.png, top.txt and sub/deep.txt, 3
            // files in all; a file next to a folder makes the selection Mixed.
            Assert.Equal((SendToSelectionKind.Mixed, SendToRememberScope.MixedFilesAndFolders, 3), (mixed.Kind, mixed.Scope, mixed.Files.Count));
            Assert.False(mixed.CanPinToScreen || mixed.CanIndexFolder || mixed.CanOpenInImageEditor);
            // Top-level expansion drops sub/deep.txt, leaving mixed.png and top.txt, so the count
            // is 2.
            Assert.Equal(2, new SendToPromptViewModel([file, folder], new TaskSettings { SendToFolderPolicy = SendToFolderPolicy.IncludeTopLevelFiles }).Files.Count);
            var folders = new SendToPromptViewModel([folder], new TaskSettings());
            // With the default task settings a folder-only selection expands to no files, yet the
            // folder can still be indexed.
            Assert.Equal((SendToRememberScope.AllFolders, 0, true, "Index folder"), (folders.Scope, folders.Files.Count, folders.CanIndexFolder, folders.IndexFolderButtonText));
        }

        [AvaloniaFact]
        public async Task SendTo_RememberedPinToScreen_SkipsThePrompt_AndEscClosesThePinnedImage()
        {
            // A remembered action for the image-only scope makes HandleSendToAsync run pin to
            // screen at once, with no prompt window.
            SettingsManager.Settings.DefaultTaskSettings = new TaskSettings { RememberedSendToActions = { [SendToRememberScope.ImageOnlyFiles] = SendToAction.PinToScreen } };
            var main = new MainWindow();
            main.Show();
            var handled = main.HandleSendToAsync([TextImage("pin.png", "Pin")]);
            // The pin window is the only window owned by main, which shows that no prompt was
            // opened alongside it.
            var pin = Assert.IsType<PinToScreenWindow>(Assert.Single(main.OwnedWindows));
            Assert.True(pin.Topmost);
            pin.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            await handled;
            Assert.False(pin.IsVisible);
            // DefaultTaskSettings is process-wide, so the remembered action is cleared here to
            // keep it out of later tests.
            SettingsManager.Settings.DefaultTaskSettings = new TaskSettings();
        }

        [AvaloniaFact]
        public async Task Assistant_FindsTodaysCaptures_CopiesPaths_ReadsText_UploadsAfterConfirmation()
        {
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot());
            var shot = TextImage("invoice.png", "Invoice total");
            // One capture from now and one from three days back, so "today" has exactly one match
            // while "last 2" covers both.
            HistoryManager.Instance.AddHistoryItem(new HistoryItem { FilePath = shot, DateTime = DateTime.Now });
            HistoryManager.Instance.AddHistoryItem(new HistoryItem { FilePath = "/old.png", DateTime = DateTime.Now.AddDays(-3) });
            var dialogs = new ToolsTests.FakeDialogService();
            var vm = new AssistantViewModel(new AssistantEngine(new TesseractOcrService()), dialogs);
            var window = new AssistantOverlayWindow();
            window.Initialize(vm);
            window.Show();

            vm.Prompt = "Find today's captures";
            await vm.SubmitCommand.ExecuteAsync(null);
            // Only invoice.png dates from today; the three-day-old entry is filtered out.
            Assert.Equal("invoice.png", Assert.Single(vm.Items).Title);
            vm.Prompt = "Copy the last 2 capture paths separated by ;";
            await vm.SubmitCommand.ExecuteAsync(null);
            // The paths come newest first and are joined with the separator named in the prompt,
            // giving "<invoice path>;/old.png".
            Assert.Equal(shot + ";/old.png", dialogs.ClipboardText);
            // Picks the suggested action of the first item whose prompt starts with "Read", which
            // runs OCR on that capture.
            await vm.ApplySuggestionCommand.ExecuteAsync(vm.Items[0].Items.Single(action => action.Prompt.StartsWith("Read")));
            Assert.Contains("Invoice total", vm.ResultPreviewText);
            // A video now becomes the newest history entry; reading "the last capture" must still
            // return the invoice text, so the test expects the video to be passed over.
            HistoryManager.Instance.AddHistoryItem(new HistoryItem { FilePath = "/rec.mp4", DateTime = DateTime.Now });
            vm.Prompt = "Read the text of the last capture";
            await vm.SubmitCommand.ExecuteAsync(null);
            Assert.Contains("Invoice total", vm.ResultPreviewText);

            vm.Prompt = "upload invoice";
            await vm.SubmitCommand.ExecuteAsync(null);
            // An upload request is held until it is confirmed; only after
            // ConfirmPendingActionCommand does the single suggestion carry the uploaded URL.
            Assert.True(vm.HasPendingConfirmation);
            await vm.ConfirmPendingActionCommand.ExecuteAsync(null);
            Assert.Contains("/photos/", Assert.Single(vm.Suggestions));

            // The first Escape clears a non-empty prompt and leaves the overlay open; the second
            // Escape, on an empty prompt, hides the overlay.
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Assert.Equal(string.Empty, vm.Prompt);
            Assert.True(window.IsVisible);
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Assert.False(window.IsVisible);
        }

        [Fact]
        public async Task Ocr_MissingLanguageData_IsAFailedResult()
        {
            using var bitmap = new SKBitmap(10, 10);
            // An empty temporary tessdata folder holds no language files, so recognition must
            // report failure instead of throwing.
            var result = await new TesseractOcrService(Directory.CreateTempSubdirectory("zalvidex-tessdata-").FullName)
                .RecognizeAsync(bitmap, new OcrOptions { Language = "de" });
            Assert.False(result.Success);
            // The request asked for "de", and the error message is expected to name "deu".
            Assert.Contains("deu", result.ErrorMessage);
        }

        [Fact]
        public async Task Ocr_SmoothUpscale_ReadsSmallBitmapFont()
        {
            // A region capture of `xmessage -fn fixed "INVOICE 4711"`; doubled by nearest neighbour it reads "INVOICE 4714".
            using var bitmap = SKBitmap.Decode(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAFAAAAAUCAIAAACVui2AAAAA00lEQVRYw+1X0RKEIAiUm/7/l70HJs5hMaQua9R9IkRlF5UppclAOeenc+jIlujzdA69sQiPjk0sImKDbzXR73qzjR6c1eKRTxVmAjfCxdUK6LEJK0ruTFMUXKcWE62MSkwZOFRD1yMd5WlmX9Y8VFufMNeqpyKh7HG0RdBAhYV/i5AuGcbfVXCxHQ/fVGQ36evEanhvW5IjUD5R11XwCZd74Ese5dAYmXekU0/6AXQfDvEpD7zquqpLmTEo6Dn52Cg3Eo8xa/08DI5FeHRMR3g6fAEaIqsoPQXIZwAAAABJRU5ErkJggg=="));
            // Default options are used, and the exact text is required, so any scaling done before
            // recognition must keep the small glyphs readable.
            Assert.Equal("INVOICE 4711", (await new TesseractOcrService().RecognizeAsync(bitmap, new OcrOptions())).Text);
        }

        private static string TextImage(string name, string text)
        {
            // Each image gets its own temporary subfolder, so two calls with the same name never
            // overwrite each other.
            var path = Path.Combine(Directory.CreateTempSubdirectory("zalvidex-shots-").FullName, name);
            using var bitmap = new SKBitmap(420, 90);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                // A 40-point font with its baseline at y = 60 fits inside the 90-pixel-high
                // canvas, with black text on white for OCR.
                canvas.DrawText(text, 16, 60, new SKFont(SKTypeface.Default, 40), new SKPaint { Color = SKColors.Black });
            }
            using var stream = File.Create(path);
            // PNG is lossless, so the quality argument has no effect on the pixels written.
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
            return path;
        }
    }
}
