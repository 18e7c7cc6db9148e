namespace ZalviDex.Assistant.Models
{
    /// <summary>
    /// A prompt offered as a chip; choosing it runs the prompt.
    /// </summary>
    public class AssistantAction
    {
        public string Prompt { get; init; } = string.Empty;
    }

    public class AssistantResultItem
    {
        public string Title { get; init; } = string.Empty;

        public string Summary { get; init; } = string.Empty;

        public IEnumerable<AssistantAction> Items { get; init; } = [];
    }

    /// <summary>
    /// What the engine answers to a prompt; the host copies <see cref="CopyText"/>, opens <see cref="OpenPath"/>
    /// and runs <see cref="PendingAction"/> once the user confirms <see cref="Confirmation"/>.
    /// </summary>
    public class AssistantResponse
    {
        public string Status { get; init; } = string.Empty;
        public string? Output { get; init; }
        public string? CopyText { get; init; }
        public string? OpenPath { get; init; }
        public string? Confirmation { get; init; }
        public Func<Task<AssistantResponse>>? PendingAction { get; init; }
        public List<AssistantResultItem> Results { get; init; } = [];
        public List<AssistantAction> Suggestions { get; init; } = [];
        public List<string> Urls { get; init; } = [];
    }
}
