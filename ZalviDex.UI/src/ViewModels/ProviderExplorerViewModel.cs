/*
 * Backs a media explorer over one uploader's remote items, reached only through the
 * IUploaderMediaBrowser it is given. Navigation pushes the old path onto the back and forward
 * stacks, rebuilds the breadcrumbs and reloads. Loading asks the browser for one page at a time,
 * keeps every fetched item in a private list and then fetches image thumbnails. ApplyView turns
 * that list into the shown Items whenever the filter, the sort option or the direction changes, so
 * sorting and type filtering happen locally while search and paging go to the browser. All browser
 * calls share one cancellation token, which Dispose cancels.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;
using ZalviDex.UI.Services;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace ZalviDex.UI.ViewModels
{
    public sealed record BreadcrumbPart(string Name, string Path);

    /// <summary>
    /// A listed remote item, with its thumbnail once loaded.
    /// </summary>
    public partial class MediaItemViewModel : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasThumbnail))]
        private Bitmap? _thumbnail;

        public MediaItemViewModel(MediaEntry item) => Item = item;

        public MediaEntry Item { get; }
        public bool HasThumbnail => Thumbnail != null;
        public string Icon => Item.IsFolder ? "▦" : Item.MimeType?.StartsWith("video/") == true ? "▶" : Item.MimeType?.StartsWith("image/") == true ? "▨" : "≡";
        /// <summary>
        /// Size is in bytes and is shown as kilobytes with at most one decimal; for example, 1536
        /// gives 1.5 KB. An unknown size shows nothing.
        /// </summary>
        public string SizeText => Item.Size is { } size ? $"{size / 1024.0:0.#} KB" : string.Empty;
        public string DateText => Item.Modified?.LocalDateTime.ToString("g") ?? string.Empty;
        public string ModifiedText => DateText;
    }

    /// <summary>
    /// The media explorer over one uploader's remote items: folder navigation with history, search, type filter,
    /// sort, paging, thumbnails, and open, copy URL, download and delete per item.
    /// </summary>
    public partial class ProviderExplorerViewModel : ViewModelBase, IDisposable
    {
        private readonly IUploaderMediaBrowser _browser;
        private readonly IDialogService _dialogService;
        private readonly string _rootName;
        /// <summary>
        /// Holds the paths left behind by navigation. GoBack moves the current path onto _forward,
        /// and GoForward moves it back onto _back.
        /// </summary>
        private readonly Stack<string> _back = new();
        private readonly Stack<string> _forward = new();
        /// <summary>
        /// Holds every item fetched for the current folder and search, across pages; Items is a
        /// filtered, sorted view of this list.
        /// </summary>
        private readonly List<MediaItemViewModel> _loaded = new();
        private readonly CancellationTokenSource _cancellation = new();
        /// <summary>
        /// The token the browser returned for the next page; it is null before the first load and
        /// once no more pages remain.
        /// </summary>
        private string? _nextPageToken;

        [ObservableProperty] private string _currentPath = "/";
        [ObservableProperty] private IReadOnlyList<BreadcrumbPart> _breadcrumbs = Array.Empty<BreadcrumbPart>();
        [ObservableProperty] private IReadOnlyList<MediaItemViewModel> _items = Array.Empty<MediaItemViewModel>();
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _isLoadingThumbnails;
        [ObservableProperty] private bool _isGridView = true;
        [ObservableProperty] private bool _hasMoreItems;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private object? _selectedFileTypeFilter;
        [ObservableProperty] private object? _selectedSortOption;
        [ObservableProperty] private bool _isSortDescending = true;
        [ObservableProperty] private string _statusText = string.Empty;
        [ObservableProperty] private string? _errorMessage;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSuccessMessage))]
        private string _successMessage = string.Empty;

        public ProviderExplorerViewModel(IUploaderMediaBrowser browser, string name, IDialogService dialogService)
        {
            _browser = browser;
            _dialogService = dialogService;
            _rootName = name;
            Title = $"Media Explorer - {name}";
            Breadcrumbs = new[] { new BreadcrumbPart(name, "/") };
        }

        public string Title { get; }
        public bool CanGoBack => _back.Count > 0;
        public bool CanGoForward => _forward.Count > 0;
        public bool HasSuccessMessage => SuccessMessage.Length > 0;

        /// <summary>
        /// Filtering and sorting only rearrange what is already loaded, so no new browser call is
        /// made.
        /// </summary>
        partial void OnSelectedFileTypeFilterChanged(object? value) => ApplyView();
        partial void OnSelectedSortOptionChanged(object? value) => ApplyView();
        partial void OnIsSortDescendingChanged(bool value) => ApplyView();

        [RelayCommand]
        private Task NavigateToFolderAsync(string path) => NavigateAsync(path, _back, _forward, clearForward: true);

        [RelayCommand]
        private Task NavigateToBreadcrumbAsync(string path) => NavigateAsync(path, _back, _forward, clearForward: true);

        /// <summary>
        /// Going back pushes the current path onto the forward stack and keeps the forward history,
        /// while a new navigation clears it.
        /// </summary>
        [RelayCommand]
        private Task GoBackAsync() => _back.Count > 0 ? NavigateAsync(_back.Pop(), _forward, _back, clearForward: false) : Task.CompletedTask;

        [RelayCommand]
        private Task GoForwardAsync() => _forward.Count > 0 ? NavigateAsync(_forward.Pop(), _back, _forward, clearForward: false) : Task.CompletedTask;

        /// <summary>
        /// Cuts the path at its last slash but keeps at least the root. For example, "/a/b" gives
        /// "/a"; for "/a" the index 0 is raised to 1, which gives "/".
        /// </summary>
        [RelayCommand]
        private Task GoUpAsync() => CurrentPath == "/" ? Task.CompletedTask
            : NavigateToFolderAsync(CurrentPath[..Math.Max(1, CurrentPath.TrimEnd('/').LastIndexOf('/'))]);

        [RelayCommand]
        private Task RefreshAsync() => LoadAsync(append: false);

        /// <summary>
        /// The search text goes into the browser's listing, so a search restarts paging from the
        /// first page.
        /// </summary>
        [RelayCommand]
        private Task ApplySearchAsync() => LoadAsync(append: false);

        [RelayCommand]
        private Task LoadMoreAsync() => LoadAsync(append: true);

        [RelayCommand]
        private void ToggleViewMode() => IsGridView = !IsGridView;

        [RelayCommand]
        private void ToggleSortDirection() => IsSortDescending = !IsSortDescending;

        [RelayCommand]
        private async Task OpenItemAsync(MediaItemViewModel item)
        {
            if (item.Item.IsFolder)
            {
                await NavigateToFolderAsync(item.Item.Path);
                return;
            }

            // Each open downloads into a new temporary folder, keeping the remote file name but
            // dropping any folder part of it.
            var path = Path.Combine(Directory.CreateTempSubdirectory("zalvidex-explorer-").FullName, Path.GetFileName(item.Item.Name));
            // The file is launched only after a successful download. If the dialog service reports
            // that it could not launch the file, the shell opens it instead.
            if (await RunAsync(() => SaveAsync(item, path)) && !await _dialogService.LaunchFileAsync(path))
            {
                ShellHelper.Open(path);
            }
        }

        [RelayCommand]
        private async Task CopyUrlAsync(MediaItemViewModel item)
        {
            // An item with no URL copies an empty string.
            await _dialogService.SetClipboardTextAsync(item.Item.Url ?? string.Empty);
            SuccessMessage = $"Copied {item.Item.Url}";
        }

        [RelayCommand]
        private async Task DownloadItemAsync(MediaItemViewModel item)
        {
            // A cancelled picker returns null, and nothing is downloaded.
            var path = await _dialogService.SaveFilePickerAsync("Download", item.Item.Name, Array.Empty<Avalonia.Platform.Storage.FilePickerFileType>());
            if (path != null && await RunAsync(() => SaveAsync(item, path)))
            {
                SuccessMessage = $"Saved {item.Item.Name} to {path}";
            }
        }

        [RelayCommand]
        private async Task DeleteItemAsync(MediaItemViewModel item)
        {
            if (await RunAsync(() => _browser.DeleteAsync(item.Item, _cancellation.Token)))
            {
                // The item is dropped from the local list with no reload, so the paging state
                // stays as it was.
                _loaded.Remove(item);
                ApplyView();
                SuccessMessage = $"Deleted {item.Item.Name}";
            }
        }

        public void Dispose()
        {
            // Stops any listing, thumbnail fetch, download or delete still running, since they all
            // use this token.
            _cancellation.Cancel();
            _loaded.ForEach(item => item.Thumbnail?.Dispose());
        }

        private Task NavigateAsync(string path, Stack<string> push, Stack<string> other, bool clearForward)
        {
            // The path being left always goes onto the given stack; only a new navigation clears
            // the other stack.
            push.Push(CurrentPath);
            if (clearForward)
            {
                other.Clear();
            }

            CurrentPath = path;
            // A new folder starts with no search term.
            SearchText = string.Empty;
            var parts = new List<BreadcrumbPart> { new(_rootName, "/") };
            var current = string.Empty;
            // Breadcrumbs build up the segments in turn. For example, "/a/b" gives the root, then
            // a with "/a", then b with "/a/b".
            foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                current += "/" + segment;
                parts.Add(new BreadcrumbPart(segment, current));
            }

            Breadcrumbs = parts;
            // CanGoBack and CanGoForward read the stacks, which raise no change notices of their
            // own, so the notices are raised here.
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanGoForward));
            return LoadAsync(append: false);
        }

        private async Task LoadAsync(bool append)
        {
            // A fresh load drops earlier pages and the page token, so listing starts again from
            // the first page.
            if (!append)
            {
                _loaded.Clear();
                _nextPageToken = null;
            }

            MediaPage? page = null;
            IsLoading = true;
            // On failure, RunAsync shows the error in ErrorMessage and leaves page null, which
            // ends the load at the next check.
            await RunAsync(async () => page = await _browser.ListAsync(CurrentPath, SearchText, _nextPageToken, _cancellation.Token));
            IsLoading = false;
            if (page == null)
            {
                return;
            }

            var added = page.Items.Select(entry => new MediaItemViewModel(entry)).ToList();
            _loaded.AddRange(added);
            _nextPageToken = page.NextPageToken;
            // More pages exist exactly when the browser returned a token.
            HasMoreItems = _nextPageToken != null;
            ApplyView();
            // Thumbnails are fetched only for the page just added, so earlier pages are not
            // requested again.
            await LoadThumbnailsAsync(added);
        }

        private async Task LoadThumbnailsAsync(List<MediaItemViewModel> items)
        {
            IsLoadingThumbnails = true;
            // Only entries with an image MIME type get thumbnails, and they are fetched one after
            // another.
            foreach (var item in items.Where(item => item.Item.MimeType?.StartsWith("image/") == true))
            {
                try
                {
                    if (await _browser.GetThumbnailAsync(item.Item, _cancellation.Token) is { } bytes)
                    {
                        item.Thumbnail = new Bitmap(new MemoryStream(bytes));
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed thumbnail is logged and skipped so the rest still load.
                    // Cancellation is not caught here, so it ends the loop.
                    DebugHelper.WriteLine($"No thumbnail for {item.Item.Name}: {ex.Message}");
                }
            }

            IsLoadingThumbnails = false;
        }

        /// <summary>
        /// Folders first, then the items of the chosen type in the chosen order.
        /// </summary>
        private void ApplyView()
        {
            // The filter and sort choices arrive as the selected ContentControl, and its Content
            // text picks the rule. Any other value means no type filter and sorting by modified
            // date.
            var type = (SelectedFileTypeFilter as ContentControl)?.Content as string;
            var prefix = type switch { "Images" => "image/", "Videos" => "video/", "Text" => "text/", _ => null };
            Func<MediaItemViewModel, object?> key = ((SelectedSortOption as ContentControl)?.Content as string) switch
            {
                "Name" => item => item.Item.Name,
                "Size" => item => item.Item.Size,
                _ => item => item.Item.Modified,
            };
            var files = _loaded.Where(item => !item.Item.IsFolder && (prefix == null || item.Item.MimeType?.StartsWith(prefix) == true));
            // Folders always come first in name order, whatever the sort direction; only the files
            // follow the chosen key and direction.
            Items = _loaded.Where(item => item.Item.IsFolder).OrderBy(item => item.Item.Name)
                .Concat(IsSortDescending ? files.OrderByDescending(key) : files.OrderBy(key)).ToList();
            StatusText = $"{CurrentPath}: {Items.Count} item(s){(HasMoreItems ? ", more available" : string.Empty)}";
        }

        private async Task SaveAsync(MediaItemViewModel item, string path)
        {
            // Creates or overwrites the target file and hands its stream to the browser to fill.
            await using var file = File.Create(path);
            await _browser.DownloadAsync(item.Item, file, _cancellation.Token);
        }

        /// <summary>
        /// Runs a call into the plugin; its failure shows in the error banner.
        /// </summary>
        private async Task<bool> RunAsync(Func<Task> action)
        {
            // Clears both banners first, so each call's outcome replaces the previous one's.
            ErrorMessage = null;
            SuccessMessage = string.Empty;
            try
            {
                await action();
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught, so it reaches the caller instead of showing as an
                // error.
                ErrorMessage = ex.Message;
                DebugHelper.WriteException(ex, "Media explorer");
                return false;
            }
        }
    }
}
