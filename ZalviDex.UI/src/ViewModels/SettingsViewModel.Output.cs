/*
 * Copies output-related values from Settings into the view model and keeps the default save folder
 * path consistent with its preset option flags. LoadOutputProperties reads the What's New, share
 * folder, static filename, image format and subfolder options.
 * SyncDefaultFolderDestinationOptionForCurrentPath works out which preset option matches the
 * current path. SetDefaultFolderPath stores a new path in the backing field, can also assign it
 * through the property, and refreshes the custom folder text.
 */
using ZalviDex.Common;
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Core;
using ZalviDex.History;
using ZalviDex.Indexer;
using ZalviDex.UI.Services;
using ZalviDex.UploaderPluginSdk;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace ZalviDex.UI.ViewModels
{
    public sealed partial class SettingsViewModel
    {
        private void LoadOutputProperties()
        {
            WhatsNewDataUrl = Settings.WhatsNewDataUrl;
            WhatsNewReleaseNotesBaseUrl = Settings.WhatsNewReleaseNotesBaseUrl;
            WhatsNewContentMode = Settings.WhatsNewContentMode;
            WhatsNewAudience = Settings.WhatsNewAudience;
            WhatsNewTimeoutSeconds = Settings.WhatsNewTimeoutSeconds;
            DeleteReadWhatsNewItems = Settings.DeleteReadWhatsNewItems;
            // Read-item count and removability are derived values, so they are re-announced after
            // the What's New options are loaded.
            OnPropertyChanged(nameof(WhatsNewReadItemCount));
            OnPropertyChanged(nameof(CanRemoveReadWhatsNewItems));

            ShareFolderPath = Settings.ShareFolderPath;
            UseCustomShareDirectory = Settings.UseCustomShareDirectory;
            // A null custom directory is shown as an empty string.
            CustomShareDirectory = Settings.CustomShareDirectory ?? string.Empty;
            UseStaticFilenames = Settings.UseStaticFilenames;
            StaticFilename = Settings.StaticFilename;
            SaveAsJPEG = Settings.Share_JPEG;
            SaveAsPNG = Settings.Share_PNG;
            SaveAsGIF = Settings.Share_GIF;
            SaveAsBMP = Settings.Share_BMP;
            SaveAsTIFF = Settings.Share_TIFF;
            SaveAsWebP = Settings.Share_WebP;
            ImageSubDir = Settings.ImageSubDir;
            TextSubDir = Settings.TextSubDir;
            FileSubDir = Settings.FileSubDir;
        }

        /// <summary>
        /// Backing value for the default folder path; it starts as the application base directory.
        /// </summary>
        private string _defaultFolderDestinationPath = AppDomain.CurrentDomain.BaseDirectory;

        private void RefreshSaveFolderPathsWithDefaultPath()
        {
            Initialize();
            RefreshSaveFolderPaths();
        }

        private void SyncDefaultFolderDestinationOptionForCurrentPath()
        {
            // A blank path is replaced by MyImages under the Personal folder, written straight to
            // the field so no change notification is raised.
            if (string.IsNullOrWhiteSpace(DefaultFolderDestinationPath))
            {
                _defaultFolderDestinationPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "MyImages");
            }

            // Comparison is ordinal and case-sensitive. UseCustomFolder is true whenever the
            // path is not one of the preset paths.
            var isPresetPath = PresetPathOptions.Contains(DefaultFolderDestinationPath, StringComparer.Ordinal);
            UseCustomFolder = !isPresetPath;
            UseMyImagesFolder = string.Equals(DefaultFolderDestinationPath, PredefinedPath1, StringComparison.Ordinal);
            UseMyPicturesAppFolder = string.Equals(DefaultFolderDestinationPath, PredefinedPath2, StringComparison.Ordinal);
            UseMyPicturesScreenshotsFolder = string.Equals(DefaultFolderDestinationPath, PredefinedPath3, StringComparison.Ordinal);
            UseVelveVikDataPath = string.Equals(DefaultFolderDestinationPath, PredefinedPath4, StringComparison.Ordinal);
            UseVelveVikPortablePath = string.Equals(DefaultFolderDestinationPath, PredefinedPath5, StringComparison.Ordinal);
            UseVelveVikRoamingPath = string.Equals(DefaultFolderDestinationPath, PredefinedPath6, StringComparison.Ordinal);

            // Because UseCustomFolder is the inverse of isPresetPath, this is false only when the
            // path is in PresetPathOptions yet equals none of the six predefined paths; for
            // example, an arbitrary folder sets only UseCustomFolder and is kept.
            var hasMatchingPreset = UseCustomFolder ||
                                    UseMyImagesFolder ||
                                    UseMyPicturesAppFolder ||
                                    UseMyPicturesScreenshotsFolder ||
                                    UseVelveVikDataPath ||
                                    UseVelveVikPortablePath ||
                                    UseVelveVikRoamingPath;
            if (hasMatchingPreset)
            {
                _defaultFolderDestinationPath = DefaultFolderDestinationPath;
            }
            else
            {
                // For an in-list path that matches no flag, the field is left as it is and only
                // the custom folder text is re-announced.
                OnPropertyChanged(nameof(CustomFolderPathText));
            }
        }

        private bool SetDefaultFolderPath(bool isChecked, string path)
        {
            // SetProperty updates the field even when isChecked is false and raises
            // DefaultFolderDestinationPath only if the value changed; its result is what the
            // method returns.
            var setAndNotify = SetProperty(ref _defaultFolderDestinationPath, path, nameof(DefaultFolderDestinationPath));

            if (isChecked)
            {
                // When checked, the path also goes through the public property setter, after the
                // field already holds it.
                DefaultFolderDestinationPath = path;
            }

            OnPropertyChanged(nameof(CustomFolderPathText));

            return setAndNotify;
        }
    }
}
