using Avalonia.Controls;

namespace ZalviDex.Uploaders.PluginSdk.Platform
{
    /// <summary>
    /// An uploader with its own settings window, which the host shows.
    /// </summary>
    public interface IUploaderConfigWindow
    {
        Window CreateConfigWindow();
    }

    /// <summary>
    /// An uploader whose settings the host exports and imports as JSON, one copy per destination instance.
    /// </summary>
    public interface IUploaderConfigSettings
    {
        /// <summary>
        /// The settings as JSON, or null when the uploader has nothing to export.
        /// </summary>
        string? GetConfigSettingsJson();

        void SetConfigSettingsJson(string? json);
    }

    /// <summary>
    /// Why a settings window was opened.
    /// </summary>
    public enum ConfigActionType
    {
        OpenAndEdit
    }
}
