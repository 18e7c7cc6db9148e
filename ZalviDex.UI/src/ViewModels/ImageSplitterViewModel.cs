/*
 * Splits one image into a grid of near-equal pieces and saves each piece as its own file. The view
 * asks for pickers through the two events. SetInputFile takes a chosen file, checks that it can be
 * read as an image and records its size and format for later status text. Split copies the current
 * settings and runs SplitImage on the thread pool; SplitImage decodes the image again and writes
 * rows x columns files. Read and write errors end up as a message in ImageInfo.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using ZalviDex.Common;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Splits an image into a grid of columns x rows and writes each piece to the output folder in the image's format.
    /// The window opens the pickers on <see cref="FilePickerRequested"/> and <see cref="FolderPickerRequested"/>.
    /// </summary>
    public partial class ImageSplitterViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the size and format text of the last readable image, so the status after a split
        /// can repeat it.
        /// </summary>
        private string _imageDescription = string.Empty;

        [ObservableProperty] private string _inputFilePath = string.Empty;
        [ObservableProperty] private string _imageInfo = string.Empty;
        [ObservableProperty] private bool _hasImage;
        [ObservableProperty] private int _columns = 2;
        [ObservableProperty] private int _rows = 2;
        [ObservableProperty] private string _outputFolder = string.Empty;

        public event EventHandler? FilePickerRequested;
        public event EventHandler? FolderPickerRequested;

        [RelayCommand]
        private void BrowseInput() => FilePickerRequested?.Invoke(this, EventArgs.Empty);

        [RelayCommand]
        private void BrowseOutput() => FolderPickerRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>Reads the image's size and format; the output folder defaults to the image's folder.</summary>
        public void SetInputFile(string path)
        {
            InputFilePath = path;
            // SKCodec.Create returns null for a file it cannot read as an image. Only the codec's
            // Info is used here; the pixels are decoded later, in SplitImage.
            using var codec = SKCodec.Create(path);
            // When HasImage is false, Split does nothing.
            HasImage = codec != null;
            if (codec == null)
            {
                ImageInfo = $"Cannot read {Path.GetFileName(path)} as an image.";
                DebugHelper.WriteLine($"Image splitter: {ImageInfo}");
                return;
            }
            ImageInfo = _imageDescription = $"{codec.Info.Width} x {codec.Info.Height}, {codec.EncodedFormat}";
            // An output folder that is already set is kept when another image is chosen.
            if (string.IsNullOrEmpty(OutputFolder))
            {
                OutputFolder = Path.GetDirectoryName(path) ?? string.Empty;
            }
        }

        [RelayCommand]
        private async Task Split()
        {
            if (!HasImage || string.IsNullOrEmpty(OutputFolder))
            {
                return;
            }
            // The settings are copied before the await, so the background work uses the values
            // from when Split was pressed even if the view changes them while it runs.
            var input = InputFilePath;
            var folder = OutputFolder;
            int columns = Columns, rows = Rows;
            try
            {
                // SplitImage runs on the thread pool so that decoding and encoding do not block
                // the UI. Its exceptions come back through the await.
                var count = await Task.Run(() => SplitImage(input, folder, columns, rows));
                ImageInfo = $"{_imageDescription} - {count} pieces written to {folder}";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                DebugHelper.WriteException(ex, "Image split failed");
                ImageInfo = $"Split failed: {ex.Message}";
            }
        }

        /// <summary>Writes the pieces as NAME_ROW_COLUMN; piece edges are spread evenly so every pixel is kept.</summary>
        private static int SplitImage(string input, string folder, int columns, int rows)
        {
            using var codec = SKCodec.Create(input) ?? throw new InvalidOperationException($"Cannot read {input} as an image.");
            using var bitmap = SKBitmap.Decode(codec);
            // JPEG and WebP sources keep their format. Every other source format is written as
            // PNG.
            var format = codec.EncodedFormat is SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Webp ? codec.EncodedFormat : SKEncodedImageFormat.Png;
            // A kept format reuses the input's own extension, so .jpeg stays .jpeg.
            var extension = format == SKEncodedImageFormat.Png ? ".png" : Path.GetExtension(input);
            var name = Path.GetFileNameWithoutExtension(input);
            Directory.CreateDirectory(folder);
            using var image = SKImage.FromBitmap(bitmap);
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    // Edges fall at index * size / count with integer division, so the remainder
                    // is spread out and the last edge lands exactly on the image size. Example:
                    // width 10 with 3 columns gives edges 0, 3, 6 and 10, so the widths are 3, 3
                    // and 4.
                    var rect = SKRectI.Create(
                        column * bitmap.Width / columns,
                        row * bitmap.Height / rows,
                        (column + 1) * bitmap.Width / columns - column * bitmap.Width / columns,
                        (row + 1) * bitmap.Height / rows - row * bitmap.Height / rows);
                    // A rectangle with no area, such as when there are more columns than pixels,
                    // makes Subset return null. That becomes an InvalidOperationException, which
                    // Split reports.
                    using var piece = image.Subset(rect) ?? throw new InvalidOperationException($"{input} is too small for {columns} x {rows} pieces.");
                    // Quality 95 affects JPEG and WebP; PNG is lossless.
                    using var data = piece.Encode(format, 95);
                    // Piece numbers start at 1, so photo_2_3.jpg is row 2, column 3. File.Create
                    // replaces an existing file of the same name.
                    using var stream = File.Create(Path.Combine(folder, $"{name}_{row + 1}_{column + 1}{extension}"));
                    data.SaveTo(stream);
                }
            }
            // Reaching this point means every piece was written, so the count is rows times
            // columns.
            return rows * columns;
        }
    }
}
