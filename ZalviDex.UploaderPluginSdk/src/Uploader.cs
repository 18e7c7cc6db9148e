namespace ZalviDex.Uploaders.PluginSdk
{
    /// <summary>
    /// Base of every uploader a plugin provides. The host creates one per class marked with
    /// <see cref="UploaderProviderAttribute"/> and calls <see cref="Upload"/> off the UI thread.
    /// </summary>
    public abstract class Uploader
    {
        public abstract UploadResult Upload(Stream stream, string fileName);
    }
}
