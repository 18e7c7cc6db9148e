/*
 * Builds hotkey rows from copies of the existing workflows, matched by job name, or from built-in
 * defaults when no workflow matches. Edits therefore stay off the live workflows until Apply.
 * RefreshFromHotkeyItems recomputes the conflict text, which TestHotkey turns into the subtitle.
 * Apply copies each row's hotkey into the workflow with the same Id, or adds the row's settings as
 * a new workflow, and then registers and saves the hotkeys.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Onboarding.ViewModels.Steps;

/// <summary>
/// The capture hotkeys, edited on copies of their workflows; Apply gives them to the workflows and registers them.
/// </summary>
public partial class HotkeyStepViewModel : ViewModelBase
{
    /// <summary>
    /// This is the row shown first. Summary and TestHotkey read it as PrimaryHotkeys[0].
    /// </summary>
    public static SecondaryHotkeyConfig Primary { get; } =
        new("Capture region", "Captures the region you select", new HotkeyInfo { Key = Key.PrintScreen, Modifiers = KeyModifiers.Control });

    public static IReadOnlyList<SecondaryHotkeyConfig> SecondaryDefaults { get; } =
    [
        new("Capture full screen", "Captures all screens", new HotkeyInfo { Key = Key.PrintScreen }),
        new("Capture window", "Captures the window you pick", new HotkeyInfo { Key = Key.PrintScreen, Modifiers = KeyModifiers.Alt }),
        new("Recording", "Records the screen", new HotkeyInfo { Key = Key.PrintScreen, Modifiers = KeyModifiers.Shift }),
    ];

    [ObservableProperty] private string _subtitle = "Choose the keys that start a capture";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasConflict))]
    private string _conflictMessage = string.Empty;

    public HotkeyStepViewModel()
    {
        PrimaryHotkeys = [CreateItem(Primary)];
        SecondaryHotkeys = [.. SecondaryDefaults.Select(CreateItem)];
        RefreshFromHotkeyItems();
    }

    public string Title => "Hotkeys";

    public IReadOnlyList<HotkeyItemViewModel> PrimaryHotkeys { get; }

    public IReadOnlyList<HotkeyItemViewModel> SecondaryHotkeys { get; }

    public bool HasConflict => ConflictMessage.Length > 0;

    public string Summary => $"Capture hotkey: {PrimaryHotkeys[0].HotkeyText}";

    private IEnumerable<HotkeyItemViewModel> Items => PrimaryHotkeys.Concat(SecondaryHotkeys);

    /// <summary>
    /// A hotkey conflicts when another row, another workflow or another program already uses it.
    /// </summary>
    public void RefreshFromHotkeyItems()
    {
        var workflows = HotkeyManager.Instance.Workflows;
        // Empty hotkeys never conflict. A row conflicts when any other row has a matching hotkey,
        // or when the manager reports its hotkey as not free. The row's own workflow, found by Id,
        // is passed along and is null for a new row. Two rows with the same keys both appear, one
        // line each.
        ConflictMessage = string.Join(Environment.NewLine, Items
            .Where(item => !item.Model.Hotkey.IsEmpty && (Items.Any(other => other != item && other.Model.Hotkey.Matches(item.Model.Hotkey))
                || !HotkeyManager.Instance.IsHotkeyFree(item.Model.Hotkey, workflows.Find(w => w.Id == item.Model.Id))))
            .Select(item => $"{item.HotkeyText} ({item.Description}) is already used by another workflow or program."));
    }

    [RelayCommand]
    private void TestHotkey()
    {
        RefreshFromHotkeyItems();
        Subtitle = HasConflict ? "Choose another hotkey: this one is taken."
            : $"{PrimaryHotkeys[0].HotkeyText} is free; it captures a region once you finish.";
    }

    public void Apply()
    {
        var workflows = HotkeyManager.Instance.Workflows;
        foreach (var item in Items)
        {
            // Rows built from defaults have no workflow with their Id yet, so the row's settings
            // object itself is added to the list.
            if (workflows.Find(w => w.Id == item.Model.Id) is { } workflow) workflow.Hotkey = item.Model.Hotkey;
            else workflows.Add(item.Model);
        }
        HotkeyManager.Instance.RegisterHotkeys();
        HotkeyManager.Instance.Save();
    }

    /// <summary>
    /// Clone keeps the live workflow untouched while the row is edited. The fallback copies the
    /// default key and modifiers into a new HotkeyInfo instead of sharing the static default
    /// object.
    /// </summary>
    private static HotkeyItemViewModel CreateItem(SecondaryHotkeyConfig config) => new(
        HotkeyManager.Instance.Workflows.Find(w => w.Job == config.Name)?.Clone()
        ?? new HotkeySettings { Job = config.Name, Description = config.Description, Hotkey = new() { Key = config.Hotkey.Key, Modifiers = config.Hotkey.Modifiers } });
}
