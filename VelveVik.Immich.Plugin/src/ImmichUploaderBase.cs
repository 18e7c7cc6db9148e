using VelveVik.Immich.Plugin.Settings;

namespace VelveVik.Immich.Plugin;

/// <summary>
/// The SDK uploader with this plugin's stored settings in <c>_settings</c>; the same instance is
/// <see cref="ImmichUploaderSettings.Current"/>, which the settings window saves into.
/// </summary>
public abstract class ImmichUploaderBase : ZalviDex.Uploaders.PluginSdk.Uploader
{
    protected readonly ImmichUploaderSettings _settings;

    protected ImmichUploaderBase()
    {
        _settings = ImmichUploaderSettings.Current = ImmichUploaderSettings.Load();
    }
}
