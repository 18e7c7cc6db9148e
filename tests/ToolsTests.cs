/*
 * Tests the tool windows: the QR code generator, image splitter, image analyzer and folder
 * indexer, both through their view models and through FolderIndexer.Index directly. View models
 * get a FakeDialogService, which answers file pickers with fixed paths, keeps the clipboard in
 * memory and records launched files, so saving, copying and opening can be checked without real
 * dialogs. MakeTree, TempFile and WritePng build inputs in new temporary folders. Some results are
 * checked by decoding them again: the QR image with ZXing, JSON and XML with their parsers, and
 * upload URLs with an HTTP fetch.
 */
using System.Text.Json;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using VelveVik.Immich.Plugin.Settings;
using ZalviDex.Indexer;
using ZalviDex.UI;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace ZalviDex.Tests
{
    public class ToolsTests
    {
        [AvaloniaFact]
        public void MainWindow_OpensEachTool()
        {
            var window = new MainWindow();
            window.Show();
            foreach (var title in new[] { "QR code generator", "Image splitter", "Image analyzer", "Index folder" })
            {
                // Buttons are found by their caption; each click opens one owned window.
                var button = window.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == title);
                button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                Dispatcher.UIThread.RunJobs();
            }
            // The owned windows come in the order the buttons were clicked, so owned[0] through
            // owned[3] match the four titles above.
            var owned = window.OwnedWindows;
            Assert.IsType<QrCodeGeneratorViewModel>(Assert.IsType<QrCodeGeneratorDialog>(owned[0]).DataContext);
            Assert.NotNull(Assert.IsType<ImageSplitterWindow>(owned[1]).ViewModel);
            Assert.NotNull(Assert.IsType<ImageAnalyzerWindow>(owned[2]).ViewModel);
            Assert.IsType<IndexFolderViewModel>(Assert.IsType<IndexFolderView>(owned[3]).DataContext);
            // The analyzer window shows its properties in a single DataGrid.
            Assert.Single(owned[2].GetLogicalDescendants().OfType<DataGrid>());
        }

        [AvaloniaFact]
        public async Task QrCode_DecodesBackToText_CopiesAndSaves()
        {
            var dialogs = new FakeDialogService { SavePath = TempFile("qr.png") };
            var vm = new QrCodeGeneratorViewModel(dialogs) { InputText = "https://example.org/zalvidex?q=1" };
            Assert.NotNull(vm.QrImage);
            Assert.Null(vm.ErrorMessage);

            await vm.SaveImageCommand.ExecuteAsync(null);
            using var bitmap = SKBitmap.Decode(dialogs.SavePath);
            // The decoded bitmap is copied to Bgra8888 so that its bytes match the BGRA32 layout
            // given to RGBLuminanceSource.
            var pixels = bitmap.Copy(SKColorType.Bgra8888);
            var source = new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var decoded = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source)));
            // Round trip: the saved PNG must decode back to the exact input text.
            Assert.Equal(vm.InputText, decoded.Text);

            await vm.CopyImageCommand.ExecuteAsync(null);
            // Copying puts the same Bitmap instance on the clipboard, not a fresh one.
            Assert.Same(vm.QrImage, dialogs.ClipboardImage);
        }

        [AvaloniaFact]
        public async Task QrCode_EmptyOrTooLongTextShowsErrorAndNoImage_PasteFillsText()
        {
            var dialogs = new FakeDialogService { ClipboardText = "pasted" };
            var vm = new QrCodeGeneratorViewModel(dialogs);
            await vm.PasteFromClipboardCommand.ExecuteAsync(null);
            Assert.Equal("pasted", vm.InputText);
            Assert.NotNull(vm.QrImage);

            // Empty text gives no image and an error, and with no image the copy command is
            // disabled.
            vm.InputText = string.Empty;
            Assert.Null(vm.QrImage);
            Assert.False(string.IsNullOrEmpty(vm.ErrorMessage));
            Assert.False(vm.CopyImageCommand.CanExecute(null));

            // 5000 characters is more than a QR code can hold, so generation fails with an error
            // instead of an image.
            vm.InputText = new string('x', 5000);
            Assert.Null(vm.QrImage);
            Assert.False(string.IsNullOrEmpty(vm.ErrorMessage));
        }

        [AvaloniaFact]
        public async Task ImageSplitter_Splits3x2IntoSixPieces()
        {
            // 301 pixels wide, so three columns cannot divide it evenly.
            var input = WritePng("split.png", 301, 200);
            var vm = new ImageSplitterViewModel();
            vm.SetInputFile(input);
            Assert.True(vm.HasImage);
            Assert.Equal("301 x 200, Png", vm.ImageInfo);
            vm.Columns = 3;
            vm.Rows = 2;
            vm.OutputFolder = Path.Combine(Path.GetDirectoryName(input)!, "pieces");

            await vm.SplitCommand.ExecuteAsync(null);

            // Sorting by name gives split_1_1, split_1_2, split_1_3, split_2_1 and so on, so each
            // group of three is one row, left to right.
            var pieces = Directory.GetFiles(vm.OutputFolder).Order().ToList();
            Assert.Equal(6, pieces.Count);
            Assert.Equal(Path.Combine(vm.OutputFolder, "split_1_1.png"), pieces[0]);
            var sizes = pieces.Select(p => { using var b = SKBitmap.Decode(p); return (b.Width, b.Height); }).ToList();
            // 301 / 3 = 100 with 1 pixel left over; the last column gets it and is 101 wide, and
            // 200 / 2 gives rows 100 high.
            Assert.Equal(new[] { (100, 100), (100, 100), (101, 100), (100, 100), (100, 100), (101, 100) }, sizes);
        }

        [AvaloniaFact]
        public async Task ImageSplitter_WithoutReadableImage_WritesNothing()
        {
            var vm = new ImageSplitterViewModel { OutputFolder = Directory.CreateTempSubdirectory().FullName };
            // Splitting with no input file at all must neither throw nor write anything.
            await vm.SplitCommand.ExecuteAsync(null);
            var text = TempFile("notes.txt");
            File.WriteAllText(text, "not an image");
            vm.SetInputFile(text);
            Assert.False(vm.HasImage);
            await vm.SplitCommand.ExecuteAsync(null);
            Assert.Empty(Directory.GetFiles(vm.OutputFolder));
        }

        [AvaloniaFact]
        public async Task ImageAnalyzer_ReportsDimensionsAndFormat_CopiesAll()
        {
            var dialogs = new FakeDialogService();
            var vm = new ImageAnalyzerViewModel(dialogs);
            vm.SetInputFile(WritePng("analyze.png", 64, 32));
            Assert.Contains(new ImageAnalyzerPropertyItem("Image", "Width", "64 px"), vm.Properties);
            Assert.Contains(new ImageAnalyzerPropertyItem("Image", "Height", "32 px"), vm.Properties);
            Assert.Contains(new ImageAnalyzerPropertyItem("Image", "Format", "PNG"), vm.Properties);
            Assert.Contains(new ImageAnalyzerPropertyItem("File", "Name", "analyze.png"), vm.Properties);
            Assert.True(vm.HasProperties);

            await vm.CopyAllCommand.ExecuteAsync(null);
            // Copy all writes one line per property, with category, name and value separated by
            // tabs.
            Assert.Contains("Image\tWidth\t64 px", dialogs.ClipboardText);
        }

        [AvaloniaFact]
        public void ImageAnalyzer_NonImageOrMissingFile_GivesError()
        {
            var vm = new ImageAnalyzerViewModel(new FakeDialogService());
            var text = TempFile("readme.txt");
            File.WriteAllText(text, "plain text");
            vm.SetInputFile(text);
            Assert.StartsWith("Error:", vm.StatusText);
            // A text file still gives file properties, but none in the Image category.
            Assert.DoesNotContain(vm.Properties, p => p.Category == "Image");

            vm.SetInputFile(TempFile("missing.png"));
            // For a missing file no properties are listed at all.
            Assert.StartsWith("File not found", vm.StatusText);
            Assert.False(vm.HasProperties);
        }

        [AvaloniaFact]
        public async Task IndexFolder_EachFormatListsTree_HonoursDepthAndExtensionFilter()
        {
            var root = MakeTree();
            var vm = new IndexFolderViewModel(new FakeDialogService(), new IndexerSettings(), false) { FolderPath = root };
            foreach (var format in vm.OutputFormats)
            {
                vm.SelectedOutputFormat = format;
                // Depth 0 means no limit (every level of the tree is expected), and an empty
                // extension text means no filter.
                vm.MaxDepthLevel = 0;
                vm.IncludedExtensionsText = string.Empty;
                await vm.GenerateCommand.ExecuteAsync(null);
                Assert.False(vm.HasError);
                foreach (var entry in new[] { "a.txt", "b.cs", "sub", "c.txt", "deep", "d.txt" })
                {
                    Assert.Contains(entry, vm.PreviewText);
                }
                // Hidden folders are skipped by default, so nothing under .hidden appears.
                Assert.DoesNotContain(".hidden", vm.PreviewText);
                if (format == IndexerOutput.Json)
                {
                    JsonDocument.Parse(vm.PreviewText).Dispose();
                }
                if (format == IndexerOutput.Xml)
                {
                    // Root, a.txt, b.cs, sub, c.txt, deep and d.txt make 7 File or Folder
                    // elements; the root counts as a Folder.
                    Assert.Equal(7, XDocument.Parse(vm.PreviewText).Descendants().Count(e => e.Name == "File" || e.Name == "Folder"));
                }

                // Depth 1 lists only the root's direct children, so sub is shown but not its
                // content.
                vm.MaxDepthLevel = 1;
                await vm.GenerateCommand.ExecuteAsync(null);
                Assert.Contains("sub", vm.PreviewText);
                Assert.DoesNotContain("c.txt", vm.PreviewText);

                vm.MaxDepthLevel = 0;
                // Extensions are given without a dot; "cs" keeps b.cs and drops the .txt files.
                vm.IncludedExtensionsText = "cs";
                await vm.GenerateCommand.ExecuteAsync(null);
                Assert.Contains("b.cs", vm.PreviewText);
                Assert.DoesNotContain("a.txt", vm.PreviewText);
            }
            // CanOpenInBrowser depends on the output format, and here that is the last format the
            // loop generated.
            Assert.False(vm.CanOpenInBrowser);
        }

        [AvaloniaFact]
        public void IndexFolder_TextLayoutAndOptions()
        {
            var root = MakeTree();
            var settings = new IndexerSettings
            {
                Output = IndexerOutput.Txt, IndentationText = "--", ShowSizeInfo = false, AddFooter = false,
                SkipHiddenFolders = false, ExcludedExtensions = "cs", UseBinaryUnits = true
            };
            var lines = FolderIndexer.Index(root, settings).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // With hidden folders kept and .cs excluded, folders are listed before files at each
            // level, and every level adds one more "--".
            Assert.Equal(new[] { Path.GetFileName(root), "--.hidden", "----x.txt", "--sub", "----deep", "------d.txt", "----c.txt", "--a.txt" }, lines);

            settings.SkipFiles = true;
            settings.IgnoreEmptyFolders = true;
            settings.ShowSizeInfo = true;
            var folders = FolderIndexer.Index(root, settings);
            Assert.DoesNotContain("a.txt", folders);
            // With files skipped, sizes are still summed: c.txt is 2060 bytes and d.txt 1, so 2061
            // / 1024 ≈ 2.01 KiB in binary units.
            Assert.Contains("sub [2.01 KiB]", folders);

            settings.Output = IndexerOutput.Html;
            settings.DisplayPathForSubfolders = true;
            settings.UseCustomCss = true;
            settings.CustomCssFilePath = Path.Combine(root, "style.css");
            File.WriteAllText(settings.CustomCssFilePath, "body{color:red}");
            var html = FolderIndexer.Index(root, settings);
            // With custom CSS on, the stylesheet file's text is placed inline in a style element.
            Assert.Contains("<style>body{color:red}</style>", html);
            // With paths shown for subfolders, deep is labelled by its path from the root name and
            // not by its bare name.
            Assert.Contains(Path.Combine(Path.GetFileName(root), "sub", "deep"), html);
        }

        [AvaloniaFact]
        public async Task IndexFolder_CopySaveOpenInBrowserUpload()
        {
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot());
            var dialogs = new FakeDialogService { SavePath = TempFile("index.html") };
            var vm = new IndexFolderViewModel(dialogs, new IndexerSettings(), false) { FolderPath = MakeTree() };
            await vm.GenerateCommand.ExecuteAsync(null);

            await vm.CopyCommand.ExecuteAsync(null);
            // Copy, save and open in browser all carry the preview text unchanged.
            Assert.Equal(vm.PreviewText, dialogs.ClipboardText);
            await vm.SaveAsCommand.ExecuteAsync(null);
            Assert.Equal(vm.PreviewText, File.ReadAllText(dialogs.SavePath));
            Assert.True(vm.CanOpenInBrowser);
            await vm.OpenInBrowserCommand.ExecuteAsync(null);
            Assert.EndsWith(".html", dialogs.LaunchedPath);
            // Opening in the browser writes the preview to an .html file and launches that file.
            Assert.Equal(vm.PreviewText, File.ReadAllText(dialogs.LaunchedPath!));

            await vm.UploadCommand.ExecuteAsync(null);
            Assert.StartsWith("Uploaded: ", vm.StatusMessage);
            // The status message holds the URL after the "Uploaded: " prefix; fetching that URL
            // must return the indexed text unchanged.
            Assert.Equal(vm.PreviewText, await UploaderTests.Http.GetStringAsync(vm.StatusMessage["Uploaded: ".Length..]));
        }

        [AvaloniaFact]
        public async Task IndexFolder_NoFolderMissingFolderEmptyFolderAndCancel()
        {
            var settings = new IndexerSettings { Output = IndexerOutput.Txt, AddFooter = false };
            // The third constructor argument set to true hides the save and upload actions.
            var vm = new IndexFolderViewModel(new FakeDialogService(), settings, true);
            Assert.False(vm.IsSaveVisible || vm.IsUploadVisible);
            await vm.GenerateCommand.ExecuteAsync(null);
            Assert.Equal("Select a folder to index.", vm.ErrorMessage);

            vm.FolderPath = TempFile("does-not-exist");
            await vm.GenerateCommand.ExecuteAsync(null);
            Assert.StartsWith("Folder not found", vm.ErrorMessage);

            vm.FolderPath = Directory.CreateTempSubdirectory("empty-").FullName;
            await vm.GenerateCommand.ExecuteAsync(null);
            Assert.False(vm.HasError);
            // An empty folder gives a single line: its name with a zero size, "name [0 B]".
            Assert.Equal($"{Path.GetFileName(vm.FolderPath)} [0 B]", vm.PreviewText.Trim());

            // An already cancelled token makes Index throw OperationCanceledException instead of
            // returning partial output.
            Assert.Throws<OperationCanceledException>(() => FolderIndexer.Index(vm.FolderPath, settings, new CancellationToken(true)));
        }

        /// <summary>root: a.txt, b.cs, sub/c.txt, sub/deep/d.txt, .hidden/x.txt.</summary>
        private static string MakeTree()
        {
            var root = Directory.CreateTempSubdirectory("index-").FullName;
            Directory.CreateDirectory(Path.Combine(root, "sub", "deep"));
            Directory.CreateDirectory(Path.Combine(root, ".hidden"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            File.WriteAllText(Path.Combine(root, "b.cs"), "class B {}");
            // 2060 ASCII characters make a 2060-byte file, so sub's size goes over 2 KiB.
            File.WriteAllText(Path.Combine(root, "sub", "c.txt"), new string('c', 2060));
            File.WriteAllText(Path.Combine(root, "sub", "deep", "d.txt"), "d");
            File.WriteAllText(Path.Combine(root, ".hidden", "x.txt"), "x");
            return root;
        }

        /// <summary>
        /// Each call makes a new folder, so the file does not exist until the caller writes it.
        /// </summary>
        private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("tools-").FullName, name);

        private static string WritePng(string name, int width, int height)
        {
            var path = TempFile(name);
            using var bitmap = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.CornflowerBlue);
            }
            using var stream = File.Create(path);
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
            return path;
        }

        /// <summary>Answers the pickers with fixed paths and keeps the clipboard in memory.</summary>
        internal sealed class FakeDialogService : IDialogService
        {
            public string SavePath { get; init; } = string.Empty;
            public string? ClipboardText { get; set; }
            public Bitmap? ClipboardImage { get; private set; }
            public string? LaunchedPath { get; private set; }

            /// <summary>
            /// The folder and file pickers always answer null, as if the user cancelled.
            /// </summary>
            public Task<string?> OpenFolderPickerAsync(string title) => Task.FromResult<string?>(null);
            public Task<string?> OpenFilePickerAsync(string title, IReadOnlyList<FilePickerFileType> fileTypes) => Task.FromResult<string?>(null);
            /// <summary>
            /// Save pickers return the fixed SavePath; when it is left at its default, that is an
            /// empty string and not null.
            /// </summary>
            public Task<string?> SaveFilePickerAsync(string title, string suggestedFileName, IReadOnlyList<FilePickerFileType> fileTypes) => Task.FromResult<string?>(SavePath);
            public Task<string?> GetClipboardTextAsync() => Task.FromResult(ClipboardText);

            public Task SetClipboardTextAsync(string text)
            {
                ClipboardText = text;
                return Task.CompletedTask;
            }

            public Task SetClipboardImageAsync(Bitmap bitmap)
            {
                ClipboardImage = bitmap;
                return Task.CompletedTask;
            }

            /// <summary>
            /// Records the path and reports success without opening anything, so tests can read
            /// back the launched file.
            /// </summary>
            public Task<bool> LaunchFileAsync(string path)
            {
                LaunchedPath = path;
                return Task.FromResult(true);
            }
        }
    }
}
