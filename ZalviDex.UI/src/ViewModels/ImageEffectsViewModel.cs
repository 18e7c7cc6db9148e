/*
 * Lets a workflow pick one of the program-wide effect presets and edit that preset's effect list,
 * redrawing a preview after each change. The workflow stores only the preset's name in
 * _task.ImageEffectPreset. CurrentPreset looks that name up in the shared list on every read, so
 * an edit to a preset's effects reaches every workflow that names it. Changes go through
 * OnEffectsChanged, which re-raises SelectedPreset and OrderedEffects, sets the selection and
 * rebuilds the preview. Import and export move a preset to and from a JSON file using the
 * settings' serializer options.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using VelveVik.ImageEditor.Core.ImageEffects;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Managers;
using ZalviDex.UI.Services;
using ZalviDex.UI.Views;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// The effects tab of a workflow: which preset its images go through, and that preset's effects.
    /// The presets are the program's (ApplicationConfig.ImageEffectPresets), shared by all workflows.
    /// </summary>
    public partial class ImageEffectsViewModel : ViewModelBase
    {
        /// <summary>
        /// Shown in the preset list to mean no preset. Selecting it stores an empty string in the
        /// task, not this text.
        /// </summary>
        public const string NoPreset = "None";
        private static readonly FilePickerFileType[] JsonFiles = [new("Effects preset (JSON)") { Patterns = ["*.json"] }];
        private readonly TaskSettings _task;
        private readonly IDialogService _dialogs;

        [ObservableProperty] private ImageEffect? _selectedEffect;
        [ObservableProperty] private Bitmap? _previewImage;
        [ObservableProperty] private string? _statusMessage;

        public ImageEffectsViewModel(TaskSettings task, IDialogService? dialogs = null)
        {
            _task = task;
            // When no dialog service is passed in, a new DialogService is made here.
            _dialogs = dialogs ?? new DialogService();
            // Draws the preview at once, so the tab has a picture before any change is made.
            UpdatePreview();
        }

        /// <summary>
        /// When the settings hold no preset list, the default presets are created and stored into
        /// the settings, so later reads and edits all act on that same list.
        /// </summary>
        private static List<ImageEffectPreset> Presets => SettingsManager.Settings.ImageEffectPresets ??= ImageEffectPresetManager.CreateDefaultPresets();

        /// <summary>
        /// Null when the task holds an empty name or a name no longer in the list. Names are
        /// matched with ==, which is ordinal and case-sensitive.
        /// </summary>
        private ImageEffectPreset? CurrentPreset => Presets.FirstOrDefault(p => p.Name == _task.ImageEffectPreset);

        /// <summary>
        /// NoPreset comes first, then the presets in list order. A new list is built on each read,
        /// so a view picks up imports only after PresetNames is raised.
        /// </summary>
        public IReadOnlyList<string> PresetNames => [NoPreset, .. Presets.Select(p => p.Name)];

        public string SelectedPreset
        {
            // A stored name that matches no preset reads back as NoPreset.
            get => CurrentPreset?.Name ?? NoPreset;
            set
            {
                // Null or NoPreset clears the preset. Any other value is stored even if no preset
                // has that name, in which case CurrentPreset yields null.
                _task.ImageEffectPreset = value == NoPreset || value == null ? string.Empty : value;
                // Passing null clears the effect selection, because the old selection belonged to
                // the previous preset.
                OnEffectsChanged(null);
            }
        }

        /// <summary>
        /// Returns a copy of the preset's effects, so a binding gets a new list each time
        /// OrderedEffects is raised. The list is empty when no preset is chosen.
        /// </summary>
        public IReadOnlyList<ImageEffect> OrderedEffects => CurrentPreset?.Effects.ToList() ?? [];

        /// <summary>
        /// Adds a new effect of the browser's id to the selected preset; false when no preset is chosen.
        /// </summary>
        public bool TryAddEffectByBrowserId(string effectId)
        {
            var entry = ImageEffect.Registry.FirstOrDefault(e => e.Id == effectId);
            // Refuses the add both when no preset is chosen and when the registry entry has no
            // Create factory.
            if (CurrentPreset == null || entry.Create == null)
            {
                DebugHelper.WriteLine($"Effect {effectId} not added: choose a preset first.");
                return false;
            }
            var effect = entry.Create();
            // The new effect goes to the end of the list and is then selected through
            // OnEffectsChanged.
            CurrentPreset.Effects.Add(effect);
            OnEffectsChanged(effect);
            return true;
        }

        [RelayCommand]
        private async Task AddSelectedEffect()
        {
            // Null when the app does not run with a classic desktop lifetime; in that case the
            // dialog opens without an owner and is not modal.
            var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            // The newest visible window is the workflow editor (modal) that hosts this tab.
            var owner = lifetime?.Windows.LastOrDefault(w => w.IsVisible);
            var dialog = new ImageEffectsBrowserDialog { DataContext = this };
            if (owner != null) await dialog.ShowDialog(owner);
            else dialog.Show();
        }

        [RelayCommand]
        private void RemoveSelectedEffect()
        {
            if (SelectedEffect != null && CurrentPreset != null)
            {
                // Passing null afterwards clears the selection, which still pointed at the removed
                // effect.
                CurrentPreset.Effects.Remove(SelectedEffect);
                OnEffectsChanged(null);
            }
        }

        /// <summary>
        /// Reads a preset file; a preset of the same name is replaced, else it is added. The workflow then uses it.
        /// </summary>
        [RelayCommand]
        private async Task ImportPreset()
        {
            string? path = await _dialogs.OpenFilePickerAsync("Import effects preset", JsonFiles);
            // A null path means the picker was cancelled, and nothing changes.
            if (path == null) return;
            ImageEffectPreset? preset;
            try
            {
                // Only a JsonException is caught here. An error while reading the file leaves the
                // command as an exception.
                preset = JsonSerializer.Deserialize<ImageEffectPreset>(await File.ReadAllTextAsync(path), SettingsManager.JsonOptions);
            }
            catch (JsonException)
            {
                preset = null;
            }
            // Unparsable JSON and a preset without a name get the same message.
            if (preset == null || string.IsNullOrEmpty(preset.Name))
            {
                StatusMessage = $"{Path.GetFileName(path)} holds no effects preset.";
                return;
            }
            // Removes every preset of the same name, so names stay unique. The replaced preset's
            // effects change for every workflow that names it.
            Presets.RemoveAll(p => p.Name == preset.Name);
            Presets.Add(preset);
            // Raised before the selection changes, so the list already holds the new name when
            // SelectedPreset is raised.
            OnPropertyChanged(nameof(PresetNames));
            SelectedPreset = preset.Name;
            StatusMessage = $"Imported {preset.Name}.";
        }

        [RelayCommand]
        private async Task ExportPreset()
        {
            // Does nothing when no preset is chosen.
            if (CurrentPreset == null) return;
            string? path = await _dialogs.SaveFilePickerAsync("Export effects preset", CurrentPreset.Name + ".json", JsonFiles);
            if (path != null) await File.WriteAllTextAsync(path, JsonSerializer.Serialize(CurrentPreset, SettingsManager.JsonOptions));
        }

        /// <summary>
        /// Draws a sample picture through the preset's effects.
        /// </summary>
        public void UpdatePreview()
        {
            // The fixed 320 x 200 sample is a diagonal steel-blue-to-orange gradient with a white
            // circle of radius 50 centred at (110, 100).
            using var sample = new SKBitmap(320, 200);
            using (var canvas = new SKCanvas(sample))
            using (var paint = new SKPaint { IsAntialias = true })
            {
                paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(320, 200), [SKColors.SteelBlue, SKColors.Orange], SKShaderTileMode.Clamp);
                canvas.DrawRect(0, 0, 320, 200, paint);
                // The shader is cleared so the circle is drawn in plain white instead of the
                // gradient.
                paint.Shader = null;
                paint.Color = SKColors.White;
                canvas.DrawCircle(110, 100, 50, paint);
            }
            using var result = ImageEffect.ApplyAll(sample, OrderedEffects);
            // The result is encoded to PNG and read back as an Avalonia Bitmap, because
            // PreviewImage holds an Avalonia bitmap, not a Skia one.
            using var data = result.Encode(SKEncodedImageFormat.Png, 100);
            PreviewImage = new Bitmap(data.AsStream());
        }

        private void OnEffectsChanged(ImageEffect? select)
        {
            OnPropertyChanged(nameof(SelectedPreset));
            OnPropertyChanged(nameof(OrderedEffects));
            // The selection is set after the list notices, so it refers to an item in the
            // refreshed list.
            SelectedEffect = select;
            UpdatePreview();
        }
    }
}
