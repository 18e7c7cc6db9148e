/*
 * Runs the assistant overlay. A submitted prompt, a picked suggestion or a confirmed pending
 * action each yields a response that passes through Show. Show overwrites the status, preview,
 * confirmation and the three bound collections. A response may carry deferred work that runs only
 * after ConfirmPendingAction, and the next response replaces it. Show also copies text or launches
 * a file when the response asks for it. The Escape handling raises events for the view to clear
 * focus or close.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Assistant;
using ZalviDex.Assistant.Models;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    public partial class AssistantViewModel : ViewModelBase
    {
        private readonly AssistantEngine _engine;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Deferred work from the last response. Only Show sets it, and confirm and cancel clear
        /// it.
        /// </summary>
        private Func<Task<AssistantResponse>>? _pendingAction;

        public AssistantViewModel(AssistantEngine engine, IDialogService dialogService)
        {
            _engine = engine;
            _dialogService = dialogService;
            // A constructor cannot await, so the first response is shown fire-and-forget. The
            // default suggestions are copied into a new collection.
            _ = Show(new AssistantResponse { Status = "Ask for captures by words or dates, or pick a suggestion.", Suggestions = [.. AssistantEngine.DefaultSuggestions] });
        }

        public event Action? RequestClose;

        public event Action? RequestFocusPrompt;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
        private string _prompt = string.Empty;

        [ObservableProperty] private string _statusText = string.Empty;

        /// <summary>
        /// Each Has flag is paired with its text property. The collections are get-only, so views
        /// stay bound to one instance and updates must mutate it in place.
        /// </summary>
        [ObservableProperty] private bool _hasResultPreview;

        [ObservableProperty] private string _resultPreviewText = string.Empty;

        [ObservableProperty] private bool _hasPendingConfirmation;

        [ObservableProperty] private string _confirmationText = string.Empty;

        public ObservableCollection<AssistantAction> Actions { get; } = new();

        public ObservableCollection<AssistantResultItem> Items { get; } = new();

        public ObservableCollection<string> Suggestions { get; } = new();

        private bool CanSubmit() => !string.IsNullOrWhiteSpace(Prompt);

        [RelayCommand(CanExecute = nameof(CanSubmit))]
        private async Task Submit() => await Show(await _engine.ProcessAsync(Prompt));

        [RelayCommand]
        private async Task ApplySuggestion(AssistantAction action)
        {
            Prompt = action.Prompt;
            // Submit is called directly rather than through SubmitCommand, so CanSubmit is not
            // checked for the suggestion's prompt.
            await Submit();
        }

        [RelayCommand]
        private async Task ConfirmPendingAction()
        {
            // The action is taken and cleared before it runs, so a second confirm during the await
            // finds null and does nothing.
            var action = _pendingAction;
            HasPendingConfirmation = false;
            _pendingAction = null;
            if (action != null)
            {
                StatusText = "Working...";
                await Show(await action());
            }
        }

        [RelayCommand]
        private void CancelPendingAction()
        {
            HasPendingConfirmation = false;
            _pendingAction = null;
            StatusText = "Cancelled.";
        }

        [RelayCommand]
        private Task CopySuggestedUrl(string url) => _dialogService.SetClipboardTextAsync(url);

        /// <summary>
        /// Esc clears the prompt first; on an empty prompt it closes the overlay.
        /// </summary>
        public void HandleEscape()
        {
            if (Prompt.Length > 0)
            {
                Prompt = string.Empty;
                RequestFocusPrompt?.Invoke();
            }
            else
            {
                RequestClose?.Invoke();
            }
        }

        private async Task Show(AssistantResponse response)
        {
            StatusText = response.Status;
            ResultPreviewText = response.Output ?? string.Empty;
            HasResultPreview = response.Output != null;
            ConfirmationText = response.Confirmation ?? string.Empty;
            _pendingAction = response.PendingAction;
            HasPendingConfirmation = response.PendingAction != null;
            // Every collection is rebuilt from this response, so an empty list in the response
            // empties the view.
            Replace(Items, response.Results);
            Replace(Actions, response.Suggestions);
            Replace(Suggestions, response.Urls);
            // The side effects run only after all state is set. The file launch waits for the
            // clipboard write to finish.
            if (response.CopyText != null)
            {
                await _dialogService.SetClipboardTextAsync(response.CopyText);
            }
            if (response.OpenPath != null)
            {
                await _dialogService.LaunchFileAsync(response.OpenPath);
            }
        }

        /// <summary>
        /// Clears the collection and then adds the items one by one, so the view sees a reset
        /// followed by one add per item. If items is null, the foreach throws after the clear has
        /// already emptied the collection.
        /// </summary>
        private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            target.Clear();
            foreach (var item in items)
            {
                target.Add(item);
            }
        }
    }
}
