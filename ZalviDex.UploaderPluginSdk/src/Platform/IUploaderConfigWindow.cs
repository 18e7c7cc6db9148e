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
    /// An uploader with a settings view, which the host shows in its own window or pane. The view is bound to the
    /// uploader's current settings; while it is shown, <see cref="IUploaderConfigSettings.GetConfigSettingsJson"/>
    /// returns its values.
    /// </summary>
    public interface IUploaderConfigView
    {
        Control CreateConfigView();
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
