using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalviDex.Assistant.Models;

namespace ZalviDex.UI.ViewModels
{
    public partial class AssistantViewModel : ViewModelBase
    {
        [ObservableProperty] private string _prompt = string.Empty;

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
    }
}
