/*
 * Drives DestinationSettingsViewModel over the shared UploadService.Instance with the Immich
 * plugin loaded. It covers adding providers from the catalog, the per-instance menu (duplicate,
 * set default, export, remove), routing file types between instances, per-instance settings views,
 * and the status shown for missing or duplicated plugin assemblies. Each test first resets the
 * service through an UploaderTests helper and builds a page with NewPage, so the page shows
 * whatever the service holds at that moment. To check that state was persisted, a test reloads the
 * service from its plugins folder and builds a new page.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using VelveVik.Immich.Plugin;
using VelveVik.Immich.Plugin.Settings;
using VelveVik.Immich.Plugin.ViewModels;
using ZalviDex.Common;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.ViewModels;
using ZalviDex.UI.Views;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Tests
{
    // The Destinations page's view model over the upload service, with the Immich plugin and its stand-in.
    public class DestinationTests
    {
        [AvaloniaFact]
        public void Catalog_AddsToTheChosenCategory_OrToAllItsProviderSupports()
        {
            UploaderTests.LoadHost();
            var page = NewPage();
            // The page's category names, with spaces removed, must equal the UploaderCategory enum
            // names in order, so each category has exactly one root entry.
            Assert.Equal(Enum.GetNames<UploaderCategory>(), page.RootCategories.Select(category => category.Name.Replace(" ", "")));
            (ProviderCatalogViewModel Catalog, bool Full) shown = default;
            // The page raises CatalogRequested with the catalog and a flag; the handler captures
            // both so the test can drive the catalog itself.
            page.CatalogRequested += (catalog, full) => shown = (catalog, full);
            var image = page.SelectedCategory!;

            image.AddFromCatalogCommand.Execute(null);
            // Adding from the catalog asks for the full catalog, while SelectProviderCommand below
            // asks with Full set to false.
            Assert.True(shown.Full);
            shown.Catalog.SelectedProvider = Assert.Single(shown.Catalog.Providers);
            shown.Catalog.AddSelectedCommand.Execute(null);
            var added = Assert.Single(image.Instances);
            // The first instance in a category takes the provider name as its display name and
            // becomes the default.
            Assert.Equal(("Immich", "Immich", true), (added.DisplayName, added.ProviderName, added.IsDefault));

            page.SelectedCategory = page.RootCategories.Single(category => category.Category == UploaderCategory.Text);
            page.SelectedCategory.SelectProviderCommand.Execute(null);
            Assert.False(shown.Full);
            shown.Catalog.SelectedProvider = shown.Catalog.AvailableProviders[0];
            // With AddToAllCategories, one add puts an instance in every category the provider
            // supports, so Image now holds two and Custom holds one.
            shown.Catalog.AddToAllCategories = true;
            shown.Catalog.AddAndCloseCommand.Execute(null);
            Assert.Equal(2, UploadService.Instance.GetInstances(UploaderCategory.Image).Count());
            Assert.Single(UploadService.Instance.GetInstances(UploaderCategory.Custom));
        }

        [AvaloniaFact]
        public async Task InstanceMenu_Duplicates_SetsDefault_Exports_Removes_AndTheStateIsKept()
        {
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot());
            var export = Path.Combine(SettingsManager.PersonalFolder, "out.xsdc");
            var page = new DestinationSettingsViewModel(new ToolsTests.FakeDialogService { SavePath = export });
            var image = page.SelectedCategory!;
            var first = image.Instances[0];
            var window = new Window { Content = new DestinationSettingsView { DataContext = page } };
            window.Show();
            // The instance menu is the flyout of the "..." button; it is shown first so that its
            // items exist to be searched.
            var button = window.GetVisualDescendants().OfType<Button>().First(item => item.Content as string == "...");
            button.Flyout!.ShowAt(button);
            var duplicate = ((MenuFlyout)button.Flyout).Items.OfType<MenuItem>().Single(item => item.Header as string == "Duplicate");
            duplicate.Command!.Execute(duplicate.CommandParameter);
            var copy = image.SelectedInstance!;
            // A duplicate appends " (copy)" to the display name, keeps the same settings JSON, and
            // becomes the selected instance.
            Assert.Equal(("Immich (copy)", first.Instance.SettingsJson), (copy.DisplayName, copy.Instance.SettingsJson));

            page.InstanceManager.SetDefaultCommand.Execute(copy);
            Assert.True(copy.IsDefault && !first.IsDefault);
            await page.ExportInstanceCommand.ExecuteAsync(copy);
            // The export is checked by finding the copy's instance id in the written JSON text.
            Assert.Contains($"\"Id\": \"{copy.InstanceId}\"", File.ReadAllText(export));
            page.RemoveInstanceCommand.Execute(first);
            Assert.Equal(new[] { copy }, image.Instances);

            // Reloading from the same plugins folder and building a new page shows what was saved:
            // only the copy remains, and it is still the default.
            UploadService.Instance.Load(UploadService.Instance.PluginsFolder);
            var kept = Assert.Single(NewPage().SelectedCategory!.Instances);
            Assert.Equal((copy.InstanceId, copy.DisplayName, true), (kept.InstanceId, kept.DisplayName, kept.IsDefault));
        }

        [AvaloniaFact]
        public async Task FileTypes_BlockAndWarn_AndUploadsGoToTheirInstance_ElseToTheDefault()
        {
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot());
            var page = NewPage();
            var image = page.SelectedCategory!;
            var first = image.Instances[0];
            page.DuplicateInstanceCommand.Execute(first);
            var copy = image.SelectedInstance!;
            copy.DisplayName = "Screens";
            // Turning off "all file types" and selecting png gives png to the copy, so after
            // Refresh the first instance shows png as blocked.
            copy.FileTypeSelector.HandleAllFileTypes = false;
            copy.FileTypeSelector.AvailableFileTypes.Single(type => type.DisplayName == "png").IsSelected = true;
            first.FileTypeSelector.Refresh();
            Assert.True(first.FileTypeSelector.AvailableFileTypes.Single(type => type.DisplayName == "png").IsBlocked);
            page.DuplicateInstanceCommand.Execute(copy);
            // A further duplicate of the copy also claims png, so its selector names "Screens" in
            // the conflict message; that duplicate is then removed, leaving two instances for the
            // uploads.
            Assert.Contains("also handled by Screens", image.SelectedInstance!.FileTypeSelector.FileTypeConflict.Message);
            page.RemoveInstanceCommand.Execute(image.SelectedInstance);

            // png goes to the instance that claims it ("Screens"), and gif, which no instance
            // claims, goes to the default ("Immich"); the debug log line names the chosen
            // destination.
            foreach (var (file, destination) in new[] { ("a.png", "Screens"), ("b.gif", "Immich") })
            {
                var path = Path.Combine(SettingsManager.PersonalFolder, file);
                await File.WriteAllBytesAsync(path, [2]);
                Assert.True((await UploadService.Instance.UploadFileAsync(path)).IsSuccess);
                Assert.Contains(DebugHelper.Lines, line => line.Contains($"Uploading {path} to {destination}."));
            }
        }

        [AvaloniaFact]
        public async Task SettingsView_EditsTheSelectedInstance_AndAnUploadThroughAnotherKeepsIt()
        {
            await UploaderTests.UseStandInDestinationAsync(new ImmichUploaderSettingsSnapshot { AlbumName = "First" });
            var page = NewPage();
            var first = page.SelectedCategory!.Instances[0];
            page.DuplicateInstanceCommand.Execute(first);
            var copy = page.SelectedCategory.SelectedInstance!;
            // Only the selected instance builds a ConfigView, and the duplicate is the one
            // selected.
            Assert.Null(first.ConfigView);
            var settings = Assert.IsType<ImmichUploaderSettingsViewModel>(copy.ConfigView!.DataContext);

            settings.AlbumName = "Second";
            // Editing the settings view model writes straight into that instance's SettingsJson.
            Assert.Contains("\"AlbumName\": \"Second\"", copy.Instance.SettingsJson);
            var path = Path.Combine(SettingsManager.PersonalFolder, "c.png");
            await File.WriteAllBytesAsync(path, [1]);
            // After an upload through the shared service, the copy's settings view must still show
            // its edit and the first instance must keep its own album name.
            Assert.True((await UploadService.Instance.UploadFileAsync(path)).IsSuccess);
            Assert.Equal("Second", settings.AlbumName);
            Assert.Contains("\"AlbumName\": \"First\"", first.Instance.SettingsJson);
        }

        [AvaloniaFact]
        public void Status_ReportsAMissingProvider_AndPluginCopies_CleanDuplicatesDeletes()
        {
            UploaderTests.LoadHost();
            // A second copy of the Immich plugin assembly in a subfolder gives two loaded copies,
            // which puts the Photos instance into an error state.
            var folder = Directory.CreateDirectory(Path.Combine(UploadService.Instance.PluginsFolder, "I2")).FullName;
            File.Copy(typeof(ImmichUploader).Assembly.Location, Path.Combine(folder, "VelveVik.Immich.Plugin.dll"));
            UploadService.Instance.AddInstance("Immich", UploaderCategory.Image, "Photos");
            // "Gone" names no loaded provider, so its instance reports that the uploader is not
            // loaded.
            UploadService.Instance.AddInstance("Gone", UploaderCategory.Image, "Old");
            var image = NewPage().SelectedCategory!;
            var photos = image.Instances[0];
            Assert.Equal("The uploader 'Gone' is not loaded.", image.Instances[1].StatusMessage);
            Assert.True(photos.HasError);

            // CleanDuplicatesCommand deletes the extra assembly, leaving one dll under the plugins
            // folder and clearing the error.
            photos.CleanDuplicatesCommand.Execute(null);
            Assert.Single(Directory.GetFiles(UploadService.Instance.PluginsFolder, "*.dll", SearchOption.AllDirectories));
            Assert.False(photos.HasError);
        }

        /// <summary>
        /// Each page gets a FakeDialogService with no save path set.
        /// </summary>
        private static DestinationSettingsViewModel NewPage() => new(new ToolsTests.FakeDialogService());
    }
}
