namespace ZalviDex.Core
{
    /// <summary>
    /// Owns the personal folder, where settings, destinations, workflows, history, plugin settings and logs live.
    /// </summary>
    public static class SettingsManager
    {
        public static string PersonalFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviDex");
    }
}
