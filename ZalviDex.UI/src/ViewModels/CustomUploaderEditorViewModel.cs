using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core.Uploaders;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The custom uploader editor form: a new .sxcu definition, checked and handed to <c>save</c> on Save.
    /// </summary>
    public partial class CustomUploaderEditorViewModel(Action<CustomUploaderDefinition> save) : ViewModelBase
    {
        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _nameError = string.Empty;
        [ObservableProperty] private bool _isImageUploader = true;
        [ObservableProperty] private bool _isTextUploader;
        [ObservableProperty] private bool _isFileUploader;
        [ObservableProperty] private bool _isUrlShortener;
        [ObservableProperty] private bool _isUrlSharingService;
        [ObservableProperty] private string _destinationTypeError = string.Empty;
        [ObservableProperty] private string _selectedMethod = "POST";
        [ObservableProperty] private string _requestUrl = string.Empty;
        [ObservableProperty] private string _requestUrlError = string.Empty;
        [ObservableProperty] private string _selectedBodyType = "MultipartFormData";
        [ObservableProperty] private string _fileFormName = "file";
        [ObservableProperty] private string _bodyData = string.Empty;
        [ObservableProperty] private string _urlPattern = string.Empty;
        [ObservableProperty] private string _thumbnailUrl = string.Empty;
        [ObservableProperty] private string _deletionUrl = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;

        public event Action? RequestClose;

        public bool IsEditingExisting => false;

        public bool HasNameError => NameError.Length > 0;
        public bool HasDestinationTypeError => DestinationTypeError.Length > 0;
        public bool HasRequestUrlError => RequestUrlError.Length > 0;

        public IEnumerable<string> HttpMethods { get; } = ["POST", "GET", "PUT", "PATCH", "DELETE"];
        public IEnumerable<string> BodyTypes { get; } = ["None", "MultipartFormData", "FormURLEncoded", "JSON", "XML", "Binary"];

        public ObservableCollection<KeyValuePairViewModel> Headers { get; } = new();
        public ObservableCollection<KeyValuePairViewModel> Parameters { get; } = new();
        public ObservableCollection<KeyValuePairViewModel> Arguments { get; } = new();

        partial void OnNameErrorChanged(string value) => OnPropertyChanged(nameof(HasNameError));
        partial void OnDestinationTypeErrorChanged(string value) => OnPropertyChanged(nameof(HasDestinationTypeError));
        partial void OnRequestUrlErrorChanged(string value) => OnPropertyChanged(nameof(HasRequestUrlError));

        [RelayCommand] private void AddHeader() => Headers.Add(new KeyValuePairViewModel());
        [RelayCommand] private void RemoveHeader(KeyValuePairViewModel item) => Headers.Remove(item);
        [RelayCommand] private void AddParameter() => Parameters.Add(new KeyValuePairViewModel());
        [RelayCommand] private void RemoveParameter(KeyValuePairViewModel item) => Parameters.Remove(item);
        [RelayCommand] private void AddArgument() => Arguments.Add(new KeyValuePairViewModel());
        [RelayCommand] private void RemoveArgument(KeyValuePairViewModel item) => Arguments.Remove(item);

        [RelayCommand]
        private void Save()
        {
            string[] types = [IsImageUploader ? "ImageUploader" : "", IsTextUploader ? "TextUploader" : "", IsFileUploader ? "FileUploader" : "",
                IsUrlShortener ? "URLShortener" : "", IsUrlSharingService ? "URLSharingService" : ""];
            types = types.Where(type => type.Length > 0).ToArray();
            NameError = string.IsNullOrWhiteSpace(Name) ? "Name is required." : string.Empty;
            DestinationTypeError = types.Length == 0 ? "Choose at least one destination type." : string.Empty;
            RequestUrlError = string.IsNullOrWhiteSpace(RequestUrl) ? "Request URL is required."
                : Uri.TryCreate(RequestUrl.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? string.Empty
                : "Enter an http:// or https:// address.";
            if (HasNameError || HasDestinationTypeError || HasRequestUrlError)
            {
                return;
            }

            save(new CustomUploaderDefinition
            {
                Name = Name.Trim(),
                DestinationType = string.Join(", ", types),
                RequestMethod = SelectedMethod,
                RequestURL = RequestUrl.Trim(),
                Headers = ToDictionary(Headers),
                Parameters = ToDictionary(Parameters),
                Body = SelectedBodyType,
                Arguments = ToDictionary(Arguments),
                FileFormName = SelectedBodyType == "MultipartFormData" ? FileFormName : null,
                Data = NullIfEmpty(BodyData),
                URL = NullIfEmpty(UrlPattern),
                ThumbnailURL = NullIfEmpty(ThumbnailUrl),
                DeletionURL = NullIfEmpty(DeletionUrl),
                ErrorMessage = NullIfEmpty(ErrorMessage)
            });
            RequestClose?.Invoke();
        }

        [RelayCommand]
        private void Cancel() => RequestClose?.Invoke();

        private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        private static Dictionary<string, string>? ToDictionary(IEnumerable<KeyValuePairViewModel> rows)
        {
            var pairs = rows.Where(row => !string.IsNullOrWhiteSpace(row.Key)).ToList();
            return pairs.Count == 0 ? null : pairs.GroupBy(row => row.Key.Trim()).ToDictionary(group => group.Key, group => group.Last().Value);
        }
    }

    public partial class KeyValuePairViewModel : ViewModelBase
    {
        [ObservableProperty] private string _key = string.Empty;
        [ObservableProperty] private string _value = string.Empty;
    }
}
