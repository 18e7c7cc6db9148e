using Avalonia.Headless.XUnit;
using ZalviDex.Core;
using ZalviDex.Core.Uploaders;
using ZalviDex.UI.ViewModels;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Tests
{
    // Custom uploaders (.sxcu) from the Destinations page's editor and legacy import, run against the Imgur stand-in.
    public class CustomUploaderTests
    {
        [AvaloniaFact]
        public async Task Editor_ChecksTheForm_SavesASxcu_AndItsDestinationUploads()
        {
            UploaderTests.LoadHost();
            var page = new DestinationSettingsViewModel(new ToolsTests.FakeDialogService());
            CustomUploaderEditorViewModel? editor = null;
            // The page hands the new editor out through this event; RequestClose then tells
            // whether a save went through.
            page.CustomUploaderEditorRequested += shown => editor = shown;
            page.AddCustomUploaderCommand.Execute(null);
            var closed = false;
            editor!.RequestClose += () => closed = true;

            // Saving an empty form must flag both the name and the request URL and leave the
            // editor open.
            editor.SaveCommand.Execute(null);
            Assert.True(editor.HasNameError && editor.HasRequestUrlError && !closed);

            editor.Name = "Stand-in";
            editor.RequestUrl = (await UploaderTests.StandIn.Value).Replace("/immich", "/imgur/3/image");
            editor.AddHeaderCommand.Execute(null);
            editor.Headers[0].Key = "Authorization";
            editor.Headers[0].Value = "Client-ID test";
            editor.FileFormName = "image";
            editor.UrlPattern = "json:data.link";
            // The regex captures the same link as the URL pattern, so the thumbnail URL is
            // expected to equal the URL.
            editor.ThumbnailUrl = "{regex:\"link\":\"([^\"]+)\"}";
            // Combines two JSON values into one address; the result must end in ?delete= followed
            // by 15 word characters.
            editor.DeletionUrl = "{json:data.link}?delete={json:data.deletehash}";
            editor.SaveCommand.Execute(null);
            Assert.True(closed);

            var item = page.SelectedCategory!.SelectedInstance!;
            Assert.True(item.IsCustomUploader && item.IsDefault);
            Assert.Equal(Path.Combine(UploadService.Instance.PluginsFolder, "Stand-in.sxcu"), item.DefinitionFilePath);
            Assert.Contains(item.InstanceId, File.ReadAllText(item.DefinitionFilePath));

            var path = Path.Combine(SettingsManager.PersonalFolder, "shot.png");
            var content = Guid.NewGuid().ToByteArray();
            await File.WriteAllBytesAsync(path, content);
            // The file goes to the default destination, which is now the new custom uploader.
            var result = await UploadService.Instance.UploadFileAsync(path);
            Assert.True(result.IsSuccess, result.Response);
            Assert.Equal(content, await UploaderTests.Http.GetByteArrayAsync(result.URL));
            Assert.Equal(result.URL, result.ThumbnailURL);
            Assert.Matches(@"\?delete=\w{15}$", result.DeletionURL);
        }

        [AvaloniaFact]
        public void LegacyConfig_ImportsEachCustomUploader_AsSxcuAndDestinations()
        {
            UploaderTests.LoadHost();
            // Before a legacy config file exists, the import command is expected to be hidden.
            Assert.False(new DestinationSettingsViewModel(new ToolsTests.FakeDialogService()).IsImportVelveVikConfigVisible);
            Directory.CreateDirectory(SettingsManager.PersonalFolder);
            // One is an image and file uploader, Two a text uploader with a JSON body; the test
            // expects them under the File and Text categories.
            File.WriteAllText(UploadService.LegacyConfigPath, """
                { "CustomUploadersList": [
                  { "Name": "One", "DestinationType": "ImageUploader, FileUploader", "RequestURL": "http://127.0.0.1:9/a" },
                  { "Name": "Two", "DestinationType": "TextUploader", "RequestURL": "http://127.0.0.1:9/b", "Body": "JSON" } ] }
                """);
            var page = new DestinationSettingsViewModel(new ToolsTests.FakeDialogService());
            Assert.True(page.IsImportVelveVikConfigVisible);

            page.ImportVelveVikConfigCommand.Execute(null);
            Assert.True(File.Exists(Path.Combine(UploadService.Instance.PluginsFolder, "Two.sxcu")));
            Assert.Equal(["One"], UploadService.Instance.GetInstances(UploaderCategory.File).Select(item => item.ProviderName));
            Assert.Equal(["Two"], UploadService.Instance.GetInstances(UploaderCategory.Text).Select(item => item.ProviderName));
            // Reloading the plugins folder reads the written .sxcu back, and the JSON body must
            // have survived the import.
            UploadService.Instance.Load(UploadService.Instance.PluginsFolder);
            Assert.Equal("JSON", ((CustomUploader)UploadService.Instance.FindProvider("Two")!.Uploader).Definition.Body);
        }

        [Fact]
        public void Patterns_ReadJsonPathRegexAndXml_AndAnUnreadableResponseGivesNothing()
        {
            const string json = """{ "files": [ { "url": "https://x/1" } ], "id": "7" }""";
            // Without braces the whole pattern is a JSON path, here into the first element of
            // files.
            Assert.Equal("https://x/1", CustomUploader.Parse("json:files[0].url", json));
            Assert.Equal("https://x/d/7", CustomUploader.Parse("https://x/d/{json:id}", json));
            // A regex token yields its first capture group, the digits after "id".
            Assert.Equal("7", CustomUploader.Parse("{regex:\"id\": \"(\\d+)\"}", json));
            Assert.Equal(json, CustomUploader.Parse("{response}", json));
            Assert.Equal("https://x/2", CustomUploader.Parse("{xml:/r/link}", "<r><link>https://x/2</link></r>"));
            // A JSON token on a response that is not JSON gives an empty string rather than an
            // error.
            Assert.Equal("", CustomUploader.Parse("{json:url}", "<html>error</html>"));
        }
    }
}
