/*
 * Normalizes the stored image-effect presets and keeps Image Effects targets in step with the This
 * PC save folder setting. InitializeImageEffectsSettings works in a fixed order. It first resets
 * the preset list to defaults when it is missing, empty or has a "First effect" entry, then
 * renames legacy default names to the mode names, appends any missing Annotate, Stickers or
 * Watermark default, and drops quick-task entries whose Id matches no preset. Renaming runs before
 * the append step, so a renamed legacy default already carries the mode name and no second copy is
 * added. Finally it hooks Settings.PropertyChanged so a FolderDestinationThisPC change triggers
 * RefreshImageEffectTargets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Managers;
using ZalviDex.Platform.Abstractions;
using ZalviDex.RegionCapture;
using ZalviDex.UI.Controls;
using ZalviDex.UI.Services;

namespace ZalviDex.UI.ViewModels
{
    public sealed partial class SettingsViewModel
    {
        private void InitializeImageEffectsSettings()
        {
            Settings.ImageEffectPresets ??= ImageEffectPresetManager.CreateDefaultPresets();
            if (Settings.ImageEffectPresets.Count == 0)
            {
                Settings.ImageEffectPresets = ImageEffectPresetManager.CreateDefaultPresets();
            }

            // Any preset named "First effect", in any letter case, causes the whole list, user
            // presets included, to be replaced by the defaults.
            if (Settings.ImageEffectPresets.Any(p => string.Equals(p.Name, "First effect", StringComparison.OrdinalIgnoreCase)))
            {
                Settings.ImageEffectPresets = ImageEffectPresetManager.CreateDefaultPresets();
            }

            // Three legacy names all map to Annotate, and each call renames only the first default
            // preset matching its name.
            RenameDefaultImageEffectPreset("Default", ImageEffectModeHelper.ModeNames.Annotate);
            RenameDefaultImageEffectPreset("Annotate", ImageEffectModeHelper.ModeNames.Annotate);
            RenameDefaultImageEffectPreset("Screenshot", ImageEffectModeHelper.ModeNames.Annotate);
            RenameDefaultImageEffectPreset("Stickers", ImageEffectModeHelper.ModeNames.Stickers);
            RenameDefaultImageEffectPreset("Watermark", ImageEffectModeHelper.ModeNames.Watermark);

            // Create default presets for any missing from old config
            var defaults = ImageEffectPresetManager.CreateDefaultPresets();
            foreach (var defaultPreset in defaults)
            {
                // Only the Annotate, Stickers and Watermark defaults are considered here; other
                // defaults are skipped even if they are absent.
                if (!string.Equals(defaultPreset.Name, ImageEffectModeHelper.ModeNames.Annotate, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(defaultPreset.Name, ImageEffectModeHelper.ModeNames.Stickers, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(defaultPreset.Name, ImageEffectModeHelper.ModeNames.Watermark, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Presence is checked with an exact, case-sensitive name match, unlike the
                // case-insensitive checks above.
                if (!Settings.ImageEffectPresets.Any(p => p.Name == defaultPreset.Name))
                {
                    Settings.ImageEffectPresets.Add(defaultPreset);
                }
            }

            // Initialize Quick Task Order
            if (Settings.QuickTaskOrder == null)
            {
                Settings.QuickTaskOrder = new List<ImageEffectPreset>();
            }
            else
            {
                var validated = Settings.QuickTaskOrder.Where(q =>
                    Settings.ImageEffectPresets.Any(p => p.Id == q.Id))
                    .ToList();

                // The list is only reassigned when something was removed; for example, 3 entries
                // of which 1 has an unknown Id become a new 2-entry list.
                if (validated.Count != Settings.QuickTaskOrder.Count)
                {
                    Settings.QuickTaskOrder = validated;
                }
            }

            // Subscribe to 'This PC Save Folder' setting for UI and Target availability
            Settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ApplicationConfig.FolderDestinationThisPC))
                {
                    OnPropertyChanged(nameof(FolderDestinationThisPC));
                    RefreshImageEffectTargets();
                }
            };
        }

        private void LoadImageEffectsSettings()
        {
            FolderDestinationThisPC = Settings.FolderDestinationThisPC;
        }

        /// <summary>
        /// Refreshes on the UI thread. Called there, it runs at once; otherwise it is posted at
        /// Background priority and the caller returns before the refresh happens. Exceptions are
        /// logged and swallowed.
        /// </summary>
        private void RefreshImageEffectTargets()
        {
            void Apply()
            {
                try
                {
                    RefreshSaveFolderPaths();
                    OnPropertyChanged(nameof(FolderDestinationThisPC));
                }
                catch (Exception ex)
                {
                    // Log exception but don't crash UI thread
                    DebugHelper.WriteException(ex, "Failed to refresh Image Effects targets");
                }
            }

            if (PlatformServices.Runtime.IsUIThread) Apply();
            else Dispatcher.UIThread.Post(Apply, DispatcherPriority.Background);
        }

        private void RenameDefaultImageEffectPreset(string fromName, string toName)
        {
            // Only presets flagged IsDefault are renamed, matched case-insensitively, so a user
            // preset named "Default" stays as it is.
            var preset = Settings.ImageEffectPresets.FirstOrDefault(p => p.IsDefault && string.Equals(p.Name, fromName, StringComparison.OrdinalIgnoreCase));
            if (preset == null)
            {
                return;
            }

            preset.Name = toName;

            // Quick-task entries are matched by Id and renamed as well, and the loop guards
            // against QuickTaskOrder still being null, since it is only initialized after the
            // rename calls.
            for (int i = 0; Settings.QuickTaskOrder != null && i < Settings.QuickTaskOrder.Count; i++)
            {
                if (Settings.QuickTaskOrder[i].Id == preset.Id)
                {
                    Settings.QuickTaskOrder[i].Name = toName;
                }
            }
        }
    }
}
