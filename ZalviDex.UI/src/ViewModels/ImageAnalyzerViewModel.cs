/*
 * Reads a picked image file's file-system details and decoded image info into rows for a grid.
 * Browse only raises FilePickerRequested, and the chosen path comes back through SetInputFile,
 * which fills Properties and StatusText. CopyAll turns the rows into tab-separated lines and sends
 * them to the clipboard through the dialog service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// One row of the analyzer's grid.
    /// </summary>
    public record ImageAnalyzerPropertyItem(string Category, string Name, string Value);

    /// <summary>
    /// Lists an image file's properties by category (file, image) and copies them as text.
    /// The window opens the picker on <see cref="FilePickerRequested"/>.
    /// </summary>
    public partial class ImageAnalyzerViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogService;

        [ObservableProperty] private string _inputFilePath = string.Empty;
        [ObservableProperty] private string _statusText = "Select an image to analyze.";

        public ImageAnalyzerViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            // HasProperties is computed, so every add or clear must announce it for the bindings
            // to follow.
            Properties.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasProperties));
        }

        public event EventHandler? FilePickerRequested;

        public ObservableCollection<ImageAnalyzerPropertyItem> Properties { get; } = new();

        public bool HasProperties => Properties.Count > 0;

        [RelayCommand]
        private void Browse() => FilePickerRequested?.Invoke(this, EventArgs.Empty);

        public void SetInputFile(string path)
        {
            InputFilePath = path;
            // Cleared before any check, so a missing or unreadable file leaves no rows from a
            // previous image.
            Properties.Clear();
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                StatusText = $"File not found: {path}";
                return;
            }
            Add("File", "Name", file.Name);
            Add("File", "Folder", file.DirectoryName ?? string.Empty);
            Add("File", "Size", $"{file.Length:N0} bytes");
            // Times are local and written in a fixed, sortable format.
            Add("File", "Created", file.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
            Add("File", "Modified", file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));

            using var codec = SKCodec.Create(path);
            // A null codec means the data was not decoded as an image; the five file rows stay
            // shown alongside the error.
            if (codec == null)
            {
                StatusText = $"Error: {file.Name} is not a readable image.";
                return;
            }
            var info = codec.Info;
            Add("Image", "Width", $"{info.Width} px");
            Add("Image", "Height", $"{info.Height} px");
            Add("Image", "Format", codec.EncodedFormat.ToString().ToUpperInvariant());
            Add("Image", "Color type", info.ColorType.ToString());
            Add("Image", "Alpha", info.AlphaType.ToString());
            // A readable image gives ten rows: five under File and five under Image.
            StatusText = $"{Properties.Count} properties of {file.Name}.";
        }

        [RelayCommand]
        private async Task CopyAll()
        {
            // Each row becomes one line of category, name and value joined by tabs, for example
            // Image, Width and "800 px".
            await _dialogService.SetClipboardTextAsync(string.Join(Environment.NewLine, Properties.Select(p => $"{p.Category}\t{p.Name}\t{p.Value}")));
            StatusText = "Properties copied to the clipboard.";
        }

        private void Add(string category, string name, string value) => Properties.Add(new ImageAnalyzerPropertyItem(category, name, value));
    }
}
