using ZalviDex.Common;

namespace ZalviDex.Core
{
    /// <summary>
    /// Tesseract language data downloaded into the personal folder; once that folder exists, OCR reads it.
    /// </summary>
    public static class OcrLanguageData
    {
        public static string Folder => Path.Combine(SettingsManager.PersonalFolder, "tessdata");

        public static TesseractOcrService CreateService() => new(Directory.Exists(Folder) ? Folder : null);

        /// <summary>
        /// Downloads "{code}.traineddata" from the language-data address of the settings into <see cref="Folder"/>.
        /// </summary>
        public static async Task DownloadAsync(string code)
        {
            var url = $"{SettingsManager.Settings.OcrLanguageDataUrl.TrimEnd('/')}/{code}.traineddata";
            var data = await UpdateChecker.Http.GetByteArrayAsync(url);
            Directory.CreateDirectory(Folder);
            await File.WriteAllBytesAsync(Path.Combine(Folder, $"{code}.traineddata"), data);
            DebugHelper.WriteLine($"OCR language data {code} downloaded from {url}");
        }

        /// <summary>
        /// Copies the installed "{code}.traineddata" from tesseract's own folder into <see cref="Folder"/>.
        /// </summary>
        public static void CopyInstalled(string code)
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(new TesseractOcrService().GetDataFolder(), $"{code}.traineddata"), Path.Combine(Folder, $"{code}.traineddata"), true);
        }
    }
}
